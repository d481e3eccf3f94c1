/*
 * Error.WriteProtocol appends German-labelled entries to a daily log file in the working
 * directory's Log folder. Each overload wraps its body in a catch-all, so a logging failure is
 * swallowed and never reaches the caller. The Exception overload joins the message, stack trace
 * and inner exception into one text and takes an error number from HResult. It then forwards to
 * the five-argument overload, and the four-string overload forwards with number 0. Only the
 * five-argument overload touches the disk: it creates the dated folder when it is missing and
 * retries whenever opening the file fails.
 */
using System;

namespace Galbelix.Utilities.KeyService.Shared.Models
{
    public class Error
    {
        /// <summary>
        /// Builds the text as Message, then " StackTrace: …" and " InnerException: …" when those
        /// are present. The number is the inner exception's HResult if there is one, otherwise the
        /// outer one's. A null exception throws inside the inner try, so an entry with empty text
        /// and number 0 is still written.
        /// </summary>
        public static void WriteProtocol(string errorAssembly, string errorClass, string errorFunction, Exception eXException)
        {
            try
            {
                string errorMessage = "";
                double errorNumber = 0;

                try
                {
                    errorMessage = eXException.Message;

                    if (eXException.StackTrace != null)
                    {
                        errorMessage = errorMessage + " StackTrace: " + eXException.StackTrace;
                    }

                    errorNumber = eXException.HResult;

                    if (eXException.InnerException != null)
                    {
                        errorMessage = errorMessage + " InnerException: " + eXException.InnerException.ToString();
                        errorNumber = eXException.InnerException.HResult;
                    }
                }
                catch
                {
                }

                Error.WriteProtocol(errorAssembly, errorClass, errorFunction, errorMessage, errorNumber);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A call with four string arguments binds to this overload rather than the five-parameter
        /// one, because C# prefers the candidate that needs no default filled in. Both paths end up
        /// writing number 0.
        /// </summary>
        public static void WriteProtocol(string errorAssembly, string errorClass, string errorFunction, string errorMessage)
        {
            try
            {
                Error.WriteProtocol(errorAssembly, errorClass, errorFunction, errorMessage, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one entry to Log\&lt;dd.MM.yyyy&gt;\GalbeLixCarrier.log under the current
        /// directory, trying up to 10 times 500 ms apart, so a locked file can delay the caller by
        /// up to about 5 seconds.
        /// </summary>
        public static void WriteProtocol(string errorAssembly, string errorClass, string errorFunction, string errorMessage, double errorNumber = 0)
        {
            try
            {
                string sdirectory = "";
                System.IO.StreamWriter sw = default;

                // Versuch, das Verzeichnis anzulegen, falls etwas nicht stimmt

                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        // Day and month are padded to two digits, so day 5 of month 3 gives
                        // "05.03." followed by the year. string.Format finds no placeholders in
                        // the year text and returns it unchanged.
                        sdirectory = DateTime.Now.Day.ToString("0#") + "." + DateTime.Now.Month.ToString("0#") + "." + string.Format(DateTime.Now.Year.ToString(), "yyyy");

                        if (!System.IO.Directory.Exists(System.IO.Directory.GetCurrentDirectory() + "\\Log" + "\\" + sdirectory))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory() + "\\Log" + "\\" + sdirectory);
                        }

                        sw = new System.IO.StreamWriter(System.IO.Directory.GetCurrentDirectory() + "\\Log" + "\\" + sdirectory + "\\GalbeLixCarrier.log", true);
                        break;
                    }
                    catch
                    {
                        // Resetting sw means that ten failed attempts leave no writer. The method
                        // then writes nothing and simply returns.
                        sw = null;
                        System.Threading.Thread.Sleep(500);
                    }
                }

                if (sw != null)
                {
                    try
                    {
                        sw.WriteLine("Datum: " + System.DateTime.Now.ToShortDateString());
                        sw.WriteLine("Uhrzeit: " + System.DateTime.Now.ToLongTimeString());
                        sw.WriteLine("Assembly: " + errorAssembly);
                        sw.WriteLine("Klasse: " + errorClass);
                        sw.WriteLine("Funktion: " + errorFunction);
                        sw.WriteLine("Fehlernummer: " + errorNumber.ToString());
                        sw.WriteLine("Fehlertext: " + errorMessage);
                        sw.WriteLine("");
                    }
                    finally
                    {
                        // Close runs even when a WriteLine throws; the outer catch then swallows
                        // that exception.
                        sw.Close();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
