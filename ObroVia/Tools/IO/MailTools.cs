/*
 * Sends an HTML mail through a fixed SMTP host to one or more recipients, with an optional text
 * attachment built in memory. Success is reported as a bool rather than as an exception: any
 * failure, from a malformed address to an SMTP error, is logged and returns false.
 */
using System;
using System.Net.Mail;

namespace ObroVia.Tools.IO
{
    /// <summary>
    /// Our static class to manage sending mail.
    /// </summary>
    static public class MailTools
    {
        private static NLogManager _logManager = new NLogManager(typeof(MailTools));

        public static bool SendMailframework(string dest, string emetteur, string objet, string message, string nomFichierJoint = "", string contenuFichierJoint = "")
        {
            try
            {
                _logManager.Debug("On envoi le rapport à : " + dest);
                // On doit ajouter un using entre system.net.mail pour pouvoir utilisé le MailMessage
                using (MailMessage mail = new MailMessage())
                {
                    // Recipients are separated by semicolons, and empty pieces are dropped, so
                    // "one;;two;" gives two recipients.
                    var destinataires = dest.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var destinataire in destinataires)
                    {
                        mail.To.Add(new MailAddress(destinataire));
                    }
                    mail.From = new MailAddress(emetteur);
                    mail.Subject = objet;
                    mail.Body = message;
                    mail.IsBodyHtml = true;

                    // Si on a un fichier à joindre
                    if (!string.IsNullOrEmpty(contenuFichierJoint))
                    {
                        // The attachment is added only when its content is non-empty. The content
                        // is encoded as ASCII, so any non-ASCII character is written as '?'.
                        mail.Attachments.Add(new Attachment(new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(contenuFichierJoint)), nomFichierJoint));
                    }

                    using (System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient("mail.mailhost.example"))
                    {
                        // On envoi par le serveur.
                        smtpClient.Send(mail);
                    }
                }
                // Reached only once Send has returned without throwing.
                return true;
            }
            catch (Exception ex)
            {
                _logManager.Fatal("Erreur lors de l'envoi d'un mail à " + dest + ".", ex);

                return false;
            }
        }
    }
}
