// Stand-in for LumiSoft.Net written for this project (FTPSync): the address types gmail uses,
// kept as MimeKit addresses.
using System.Collections.Generic;
using MimeKit;

namespace LumiSoft.Net.Mail
{
	/// <summary>Base of the address types; holds the MimeKit address.</summary>
	public abstract class Mail_t_Address
	{
		internal abstract InternetAddress ToInternetAddress();
	}

	/// <summary>One mailbox: display name (may be null) and address.</summary>
	public class Mail_t_Mailbox : Mail_t_Address
	{
		private readonly MailboxAddress m_pMailbox;

		public Mail_t_Mailbox(string displayName, string address)
		{
			m_pMailbox = new MailboxAddress(displayName, address);
		}

		internal override InternetAddress ToInternetAddress()
		{
			return m_pMailbox;
		}
	}

	/// <summary>A list of mailboxes, as in a From header.</summary>
	public class Mail_t_MailboxList
	{
		internal readonly InternetAddressList m_pList;

		private Mail_t_MailboxList(InternetAddressList list)
		{
			m_pList = list;
		}

		/// <summary>Parses an RFC 5322 mailbox list such as "Name &lt;a@b&gt;, c@d".</summary>
		public static Mail_t_MailboxList Parse(string value)
		{
			return new Mail_t_MailboxList(InternetAddressList.Parse(value));
		}
	}

	/// <summary>A list of addresses, as in a To header.</summary>
	public class Mail_t_AddressList
	{
		internal readonly List<Mail_t_Address> m_pList = new List<Mail_t_Address>();

		public void Add(Mail_t_Address value)
		{
			m_pList.Add(value);
		}
	}
}
