/*
 * Command-line entry point that reads name=value arguments into a dictionary, hands them to
 * Gmail.SetParams and then calls send, returning exit code 0 when the message was delivered and 1
 * on a failed send or any exception.
 */
using System;
using System.Collections.Generic;

namespace gmail
{
    class Program
    {
        static int Main(string[] args)
        {
           Console.WriteLine("Email Utility Copyright (C) 2009-2010 Example Soft, support@mailtool.example");
           int err = 0;
           try
           {
              Gmail gmail = new Gmail();
              Dictionary<string, string> dict = new Dictionary<string, string>();
              for (int i = 0; i < args.Length; i++)
              {
                 // The limit of 2 splits only at the first '=', so password=a=b gives name
                 // "password" and value "a=b"; an argument with no '=' gives one piece and is
                 // skipped.
                 string[] nameVal = args[i].Split("=".ToCharArray(), 2);
                 if (nameVal.Length == 2)
                 {
                    // Trim strips every leading and trailing double quote from the value.
                    // Dictionary.Add throws on a repeated name, which lands in the catch below and
                    // gives exit code 1.
                    dict.Add(nameVal[0], nameVal[1].Trim("\"".ToCharArray()));
                 }
              }
              gmail.SetParams(dict);
              if (gmail.send())
              {
                 Console.WriteLine("Message was delivered OK");
              }
              else
              {
                  Console.WriteLine("Delivering Failure");
                  err = 1;
              }
           }
           catch (Exception ex)
           {
              Console.WriteLine(ex.Message);
              err = 1;
           }
           return err;
        }
    }
}
