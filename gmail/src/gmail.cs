/*
 * Holds message and relay settings in private fields with defaults, fills them from a name/value
 * dictionary, builds a MIME message and delivers it over SMTP with the LumiSoft client. SetParams
 * must run before send, because send reads the fields directly. In send, the user name and sender
 * fill each other in when one is empty, then it connects and authenticates. It copies the settings
 * into a fresh Gmail instance, whose CreateMessage builds the message, and serializes it to UTF-8
 * bytes. It then issues the envelope commands for each ';'-separated recipient and sends
 * asynchronously while polling. Most errors are printed to the console rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LumiSoft.Net.Mail;
using LumiSoft.Net.MIME;
using LumiSoft.Net.SMTP.Client;
using System.Net.Mail;
using LumiSoft.Net.TCP;
using System.IO;

namespace gmail
{
    /// <summary>
    /// Property setters write the same private fields that SetParams fills by reference, so either
    /// route sets a value.
    /// </summary>
    class Gmail
    {
        #region Fields

        // Variables to hold message properties
        #region public members variables

        public string From 
        {
            set { m_from = value; }
            get { return m_from; }
        }
        public string To
        {
            set { m_to = value; }
            get { return m_to; }
        }
        public string Subject
        {
            set { m_subject = value; }
            get { return m_subject; }
        }
        public string Text
        {
            set { m_text = value; }
            get { return m_text; }
        }
        public string HtmlText
        {
            set { m_htmlText = value; }
            get { return m_htmlText; }
        }
        public List<string> Attachments
        {
            set { m_attachments = value; }
            get { return m_attachments; }
        }
        public string Smtp
        {
            set { m_smtp = value; }
            get { return m_smtp; }
        }
        public int Port
        {
            set { m_port = value; }
            get { return m_port; }
        }
        public bool UseSSL
        {
            set { m_useSSL = value; }
            get { return m_useSSL; }
        }
        public string User
        {
            set { m_user = value; }
            get { return m_user; }
        }
        public string Password
        {
            set { m_password = value; }
            get { return m_password; }
        }

        #endregion

        private string m_from = "";
        private string m_to = "";
        private string m_subject = "";
        private string m_text = "";
        private string m_htmlText = "";
        /// <summary>
        /// Default relay host, used when no "smtp" argument is given; together with port 465 and
        /// SSL on, the connection is TLS from the start.
        /// </summary>
        private string m_smtp = "smtp.gmail.com";
        //  login and password used to authenticate with a relay
        private string m_user = "";
        private string m_password = "";
        private int m_port = 465;
        private bool m_useSSL = true;
        /// <summary>
        /// Paths of files to attach; in send, only paths that exist on disk are copied into the
        /// message.
        /// </summary>
        private List<string> m_attachments = new List<string>();

        #endregion

        /// <summary>
        /// Overwrites varRef only when the key is present and its value is non-empty, so "smtp="
        /// leaves the default host in place. Exceptions are printed, not rethrown, so the caller
        /// carries on with the old value.
        /// </summary>
        void SetParam(Dictionary<string, string> dict, string name, ref string varRef)
        {
           try
           {
              if ( dict.ContainsKey( name ) )
              {
                 string strVal = dict[name];
                 if ( strVal != null && strVal.Length != 0 )
                 {
                    varRef = strVal;
                 }
              }
           }
           catch (Exception ex)
           {
              Console.WriteLine(ex.Message);
           }
        }

        public void SetParams(Dictionary<string, string> dict)
        {
            SetParam(dict, "from", ref m_from);
            SetParam(dict, "to", ref m_to);
            SetParam(dict, "subject", ref m_subject);
            SetParam(dict, "text", ref m_text);
            SetParam(dict, "html", ref m_htmlText);
            SetParam(dict, "smtp", ref m_smtp);
            SetParam(dict, "user", ref m_user);
            SetParam(dict, "password", ref m_password);

            String strPort = "";
            String strSsl = "";
            String strAtch = "";

            // Only one attachment path can come from the dictionary, under the key "atachment". It
            // is appended rather than assigned, so calling SetParams twice adds two entries.
            SetParam(dict, "atachment", ref strAtch);
            if (strAtch.Length != 0)
            {
               m_attachments.Add(strAtch);
            }


            SetParam(dict, "port", ref strPort);
            SetParam(dict, "ssl", ref strSsl);

            // Both conversions share one try. "port=abc" makes Int32.Parse throw a
            // FormatException, which is printed and also skips the ssl conversion below. The port
            // and SSL fields then keep their previous values.
            try
            {
               if (strPort.Length != 0)
               {
                  m_port = System.Int32.Parse(strPort);
               }
               if (strSsl.Length != 0)
               {
                  // Boolean.Parse accepts "true" or "false" in any letter case; a value such as
                  // "1" throws and is only printed.
                  m_useSSL = System.Boolean.Parse(strSsl);
               }
            }
            catch (Exception ex)
            {
               Console.WriteLine(ex.Message);
            }
        }

        #region Methods

        /// <summary>
        /// This method creates new Mail.Mail_Message
        /// </summary>
        /// <returns>Mail.Mail_Message</returns>
        public Mail_Message CreateMessage()
        {
            // Create new message
            Mail_Message message = new Mail_Message();
            // Fixed MIME headers: version 1.0, the local time as the Date and a newly generated
            // Message-ID on each call.
            message.MimeVersion = "1.0";
            message.Date = DateTime.Now;
            message.MessageID = MIME_Utils.CreateMessageID();

            // From
            message.From = Mail_t_MailboxList.Parse(m_from);                                                   
            // To
            message.To = new Mail_t_AddressList();

            // Recipients are separated by ';'. Spaces around them are trimmed, and empty entries,
            // such as after a trailing ';', are left out.
            string[] lstEmails = m_to.Split(";".ToCharArray());
            for (int i = 0; i < lstEmails.Length; i++)
            {
               if (lstEmails[i].Trim().Length != 0)
                  message.To.Add(new Mail_t_Mailbox(null, lstEmails[i].Trim()));
            }
            
            // Subject
            message.Subject = m_subject;

            // With attachments the tree is multipart/mixed holding a multipart/alternative text
            // part followed by one part per file. Without attachments, multipart/alternative is
            // the top-level body.
            if (m_attachments.Count > 0) {

                // There are some Attachments     multipart/mixed              
                MIME_h_ContentType contentType_mixed = new MIME_h_ContentType(MIME_MediaTypes.Multipart.mixed);
                // A fresh Guid per multipart, with '-' replaced by '.', keeps the outer and inner
                // boundaries different from each other.
                contentType_mixed.Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.');
                MIME_b_MultipartMixed multipartMixed = new MIME_b_MultipartMixed(contentType_mixed);
                message.Body = multipartMixed;

                // create first entity             multipart/alternative         
                MIME_Entity entity_alternative = new MIME_Entity();
                MIME_h_ContentType contentType_alternative = new MIME_h_ContentType(MIME_MediaTypes.Multipart.alternative);
                contentType_alternative.Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.');
                MIME_b_MultipartAlternative multipart_alternative = new MIME_b_MultipartAlternative(contentType_alternative);
                entity_alternative.Body = multipart_alternative;
                // Added before the attachment loop, so the readable text comes first and the files
                // follow it.
                multipartMixed.BodyParts.Add(entity_alternative);

                // text/plain part of message/alternative
                if (m_text.Length != 0)
                {
                   MIME_Entity entity_text = new MIME_Entity();
                   MIME_b_Text text = new MIME_b_Text(MIME_MediaTypes.Text.plain);
                   entity_text.Body = text;
                   // Quoted-printable in UTF-8 keeps mostly-ASCII text readable while still
                   // carrying any characters.
                   text.SetText(MIME_TransferEncodings.QuotedPrintable, Encoding.UTF8, m_text);
                   multipart_alternative.BodyParts.Add(entity_text);
                }

                // text/html part of / message/alternative
                if (m_htmlText.Length != 0)
                {
                   // Plain text is added before HTML. MIME readers treat the last alternative as
                   // preferred, so HTML is shown when both are set. If both are empty, the
                   // alternative part has no body parts.
                   MIME_Entity entity_html = new MIME_Entity();
                   MIME_b_Text html = new MIME_b_Text(MIME_MediaTypes.Text.html);
                   entity_html.Body = html;
                   html.SetText(MIME_TransferEncodings.QuotedPrintable, Encoding.UTF8, m_htmlText);
                   multipart_alternative.BodyParts.Add(entity_html);
                }

                // create attachments
                foreach (string a in m_attachments)
                {
                    // Each path is read into an attachment part; send passes only paths that
                    // File.Exists confirmed.
                    multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(a));
                }

            }
            else {

                // there is no attachments, add parts without "multipart/mixed"

                // The main body part of the message                                              
                MIME_h_ContentType contentType_alternative = new MIME_h_ContentType(MIME_MediaTypes.Multipart.alternative);
                contentType_alternative.Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.');
                MIME_b_MultipartAlternative alternative_part = new MIME_b_MultipartAlternative(contentType_alternative);
                message.Body = alternative_part;

                // text/plain part
                if (m_text.Length != 0)
                {
                   MIME_Entity entity_text = new MIME_Entity();
                   MIME_b_Text text = new MIME_b_Text(MIME_MediaTypes.Text.plain);
                   entity_text.Body = text;
                   text.SetText(MIME_TransferEncodings.QuotedPrintable, Encoding.UTF8, m_text);
                   alternative_part.BodyParts.Add(entity_text);
                }

                // text/html part
                if (m_htmlText.Length != 0)
                {
                   MIME_Entity entity_html = new MIME_Entity();
                   MIME_b_Text html = new MIME_b_Text(MIME_MediaTypes.Text.html);
                   entity_html.Body = html;
                   html.SetText(MIME_TransferEncodings.QuotedPrintable, Encoding.UTF8, m_htmlText);
                   alternative_part.BodyParts.Add(entity_html);
                }
            }

            return message;
        }

        #endregion

        #region Mail.Message messaging sample

        /// <summary>
        /// Demonstrates how to send message over SMTP server.
        /// </summary>
        public bool send()
        {
            // Stays false unless the send completes, so a failed connection or authentication
            // returns false without any exception.
            bool bResult = false;

            try
            {
                // Create message
                // if user name provided but m_from is empty, use username as email
                // if user name is empty and m_from is provided, use email as username
                if (m_user.Length == 0 && m_from.Length != 0)
                {
                   m_user = m_from;
                }
                if (m_user.Length != 0 && m_from.Length == 0)
                {
                   m_from = m_user;
                }

                // Create SMTP client
                using (SMTP_Client smtpClient = new SMTP_Client())
                {
                    // Connects using the host, port and SSL flag as SetParams left them.
                    smtpClient.Connect(m_smtp, m_port, m_useSSL);

                    if (smtpClient.IsConnected)
                    {
                        smtpClient.Authenticate(m_user, m_password);

                        if (smtpClient.IsAuthenticated)
                        {
                            // A separate instance receives the settings, so the attachment filter
                            // below fills only its own list and leaves this object's list
                            // unchanged. Its SMTP fields keep their defaults, which CreateMessage
                            // never reads.
                            Gmail mailer = new Gmail();

                            mailer.Subject = m_subject;
                            mailer.Text = m_text;
                            mailer.HtmlText = m_htmlText;
                            mailer.From = m_from;
                            mailer.To = m_to;

                            foreach (string a in m_attachments)
                            {
                                if (File.Exists(a))
                                {
                                    mailer.Attachments.Add(a);
                                }
                            }

                            Mail_Message msg = mailer.CreateMessage();


                            // encode headers so that non Latin characters can be used
                            MIME_Encoding_EncodedWord encoding = new MIME_Encoding_EncodedWord(MIME_EncodedWordEncoding.Q, Encoding.UTF8);
                            // Headers use Q-encoded words and the body uses UTF-8. The bytes go
                            // into a MemoryStream, so the exact size is known for MailFrom.
                            MemoryStream stmMessage = new MemoryStream(msg.ToByte(encoding, Encoding.UTF8));

                            // Start send.
                            smtpClient.MailFrom(m_from, stmMessage.Length);
                            string[] lstEmails = m_to.Split(";".ToCharArray());
                            for (int i = 0; i < lstEmails.Length; i++)
                            {
                               if (lstEmails[i].Trim().Length != 0)
                                  smtpClient.RcptTo(lstEmails[i].Trim());
                            }

                           int mysyncstate = 0;
                           AsyncCallback sendCallback = new AsyncCallback(SendCallback);
                           // The state object passed here is the boxed integer 0, which both the
                           // polling loop and SendCallback read back.
                           IAsyncResult ires = smtpClient.BeginSendMessage(stmMessage, sendCallback, mysyncstate);
                           int completed = 0;
                           // Each two-second wait that times out adds 1 plus the state to the
                           // counter. The state is 0, so after three timeouts the console shows
                           // "Completed: 1", "Completed: 2" and "Completed: 3".
                           while (!ires.AsyncWaitHandle.WaitOne(2000,true))
                           {
                              int synchstate = (int)ires.AsyncState;
                              completed++;
                              completed = synchstate + completed;
                              Console.WriteLine("Completed: " + completed);
                           }

                          // Finishes the asynchronous send; bResult is set to true only after this
                          // returns.
                          smtpClient.EndSendMessage(ires);
                            bResult = true;
                        }

                        // Reached whether or not authentication succeeded, so an authenticated or
                        // rejected session is closed the same way.
                        smtpClient.Disconnect();
                    }

                }
            }
            catch (Exception x)
            {
                // Any exception from connecting, authenticating, building or sending ends here, so
                // send reports failure only through its return value.
                Console.WriteLine(x.Message);
                return false;
            }

            return bResult;

        }

      static void SendCallback(IAsyncResult res)
      {
         // The trailing '\r' returns the cursor to the start of the line, so each progress message
         // overwrites the last; with the state passed in send it prints "0%".
         Console.Write(res.AsyncState + "%  \r");
        if (res.IsCompleted)
        {
            Console.WriteLine("Completed");
        }
      }

      public void SampleMessageSmtp()
      {
      }

      #endregion
   }
}
