/*
 * Fetches developer messages for an app from a web service and shows them one at a time in system
 * message boxes. It stores the time of the last message seen, so later requests ask only for newer
 * ones. DisplayMessagesFor builds the query, starts an asynchronous request and returns at once.
 * The response callback parses the XML and calls showNextMessage, which each message box's
 * completion callback calls again; the index m and the cancelMessages flag are shared by these
 * closures. Failures from settings, network or XML are swallowed.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace ObmeZa.Util
{
    public static class MessageGetter
    {
        public static int VersionId = 4;

        public static void DisplayMessagesFor(string appId)
        {
            string msgTime = null;
            try
            {
                // The key is absent until a message is first marked seen; the caught exception
                // leaves msgTime null, so no From parameter is sent.
                msgTime = (string)IsolatedStorageSettings.ApplicationSettings["LastMessageTime"];
            }
            catch { }

            string address = "http://messages.example/Apps/Common/messages.php?AppId=" + Uri.EscapeUriString(appId);
            address += "&Version=" + VersionId;
            if (!String.IsNullOrEmpty(msgTime))
            {
                address += "&From=" + msgTime;
            }

            var request = WebRequest.Create(new Uri(address, UriKind.Absolute)) as HttpWebRequest;
            request.BeginGetResponse(ar =>
            {
                try
                {
                    var response = request.EndGetResponse(ar);
                    using (Stream stream = response.GetResponseStream())
                    {
                        var doc = XDocument.Load(stream);
                        var messagesElement = doc.Element("messages");
                        try
                        {
                            var messages = messagesElement.Elements("message").ToArray();
                            bool cancelMessages = false;
                            int m = -1;
                            Action showNextMessage = null;
                            showNextMessage = () =>
                            {
                                // Advances one message per call and stops past the last. It is
                                // called again from the message box callback or, once cancelled,
                                // directly for each remaining message.
                                m++;
                                if (m >= messages.Length) return;
                                XElement msg = messages[m];
                                // A message without a "time" attribute is shown but not marked
                                // seen.
                                string messageTime = (string)msg.Attribute("time");
                                Action markSeen = () =>
                                {
                                    if (!String.IsNullOrEmpty(messageTime))
                                    {
                                        try
                                        {
                                            IsolatedStorageSettings.ApplicationSettings["LastMessageTime"] = messageTime;
                                        }
                                        catch { }
                                    }
                                };
                                // After dismiss all, the remaining messages are not shown, but
                                // each is still marked seen, so the stored time ends at the last
                                // message that has one.
                                if (cancelMessages)
                                {
                                    markSeen();
                                    showNextMessage();
                                    return;
                                }
                                var msgTitle = msg.Attribute("title");
                                // Offers dismiss all only when more messages follow: with three
                                // messages, the third gets just dismiss.
                                var buttons = m < messages.Length - 1 ? new[] { "dismiss", "dismiss all" } : new[] { "dismiss" };

                                Guide.BeginShowMessageBox(
                                    msgTitle != null ? msgTitle.Value : "Developer Message", msg.Value,
                                    buttons, 0, MessageBoxIcon.Alert,
                                    boxResult =>
                                    {
                                        // The message is marked seen before the button is read, so
                                        // it is recorded whichever button closed it.
                                        markSeen();
                                        // A null result, where no button was chosen, counts as
                                        // button 1 and cancels the rest, just like dismiss all.
                                        switch (Guide.EndShowMessageBox(boxResult) ?? 1)
                                        {
                                            case 1: cancelMessages = true; break;
                                            case 0: break;
                                        }
                                        showNextMessage();
                                    }, null);
                            };
                            showNextMessage();
                        }
                        catch { }
                    }
                }
                catch { }
            }, null);
        }
    }
}
