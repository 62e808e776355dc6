// Stand-in for Outlook: the converter between an item and MIME (what MAPI's IConverterSession does), on MimeKit.
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using MimeKit;

    public static class MimeConverter
    {
        private static readonly string HeadersKey = PropertyBag.Key(0x007D001F);
        private static readonly string MessageIdKey = PropertyBag.Key(0x1035001F);

        private static ItemBase ItemOf(object item)
        {
            var mapi = item as MapiObject;
            return mapi != null ? ItemBase.Wrap(mapi.Profile, mapi.Data) : (ItemBase)item;
        }

        /// <summary>The item (an object model item or its MAPIOBJECT) as an RFC 822 message.</summary>
        public static string ToMime(object item)
        {
            var message = ToMessage(ItemOf(item));
            using (var stream = new MemoryStream())
            {
                message.WriteTo(stream);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static MimeMessage ToMessage(ItemBase item)
        {
            var data = item.Data;
            var message = new MimeMessage();
            string headers = data.Props.Get<string>(HeadersKey);
            if (!string.IsNullOrEmpty(headers))
            {
                // Headers the message came with, except those rebuilt below from the item.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(headers.TrimEnd() + "\r\n\r\n")))
                {
                    foreach (var header in HeaderList.Load(stream))
                    {
                        if (header.Field.StartsWith("X-", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Headers.Add(header);
                        }
                    }
                }
            }
            string senderAddress = item.SenderEmailAddress;
            if (!string.IsNullOrEmpty(senderAddress))
            {
                message.From.Add(new MailboxAddress(item.SenderName, senderAddress));
            }
            foreach (var r in data.Recipients)
            {
                var address = new MailboxAddress(r.Get<string>(PropertyBag.Key("Name")), r.Get<string>(PropertyBag.Key("Address")) ?? r.Get<string>(PropertyBag.Key("Name")));
                int type = r.Get<int>("oom:Type", 1);
                (type == 2 ? message.Cc : type == 3 ? message.Bcc : message.To).Add(address);
            }
            message.Subject = item.Subject ?? "";
            message.Date = item.Sent ? item.SentOn : item.ReceivedTime != ItemBase.NoDate ? item.ReceivedTime : item.CreationTime;
            message.MessageId = data.Props.Get<string>(MessageIdKey) ?? MimeKit.Utils.MimeUtils.GenerateMessageId();
            if (item.Importance != OlImportance.olImportanceNormal)
            {
                message.Importance = item.Importance == OlImportance.olImportanceHigh ? MessageImportance.High : MessageImportance.Low;
            }
            var body = new BodyBuilder { TextBody = item.Body };
            string html = data.Props.Get<string>(PropertyBag.Key("HTMLBody"));
            if (!string.IsNullOrEmpty(html))
            {
                body.HtmlBody = html;
            }
            foreach (var attachment in data.Attachments)
            {
                body.Attachments.Add(attachment.Props.Get<string>(PropertyBag.Key("FileName"), "attachment"), attachment.Content ?? new byte[0]);
            }
            message.Body = body.ToMessageBody();
            return message;
        }

        /// <summary>Fills the item (an object model item or its MAPIOBJECT) from an RFC 822 message; the item is not saved.</summary>
        public static void FromMime(object item, Stream mime)
        {
            FromMessage(ItemOf(item), MimeMessage.Load(mime));
        }

        public static void FromMessage(ItemBase item, MimeMessage message)
        {
            var props = item.Data.Props;
            var headers = new StringBuilder();
            foreach (var header in message.Headers)
            {
                headers.Append(header.ToString().TrimEnd()).Append("\r\n");
            }
            props.Set(HeadersKey, headers.ToString());
            props.Set(MessageIdKey, message.MessageId);
            item.Subject = message.Subject ?? "";
            var from = message.From.Mailboxes.FirstOrDefault();
            props.Set(PropertyBag.Key("SenderName"), from?.Name ?? from?.Address);
            props.Set(PropertyBag.Key("SenderEmailAddress"), from?.Address);
            item.Data.Recipients.Clear();
            foreach (var list in new[] { Tuple.Create(1, message.To), Tuple.Create(2, message.Cc), Tuple.Create(3, message.Bcc) })
            {
                foreach (var mailbox in list.Item2.Mailboxes)
                {
                    var r = RecipientsImpl.AddTo(item.Data, mailbox.Address);
                    r.Set(PropertyBag.Key("Name"), string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name);
                    r.Set("oom:Type", list.Item1);
                }
            }
            var date = message.Date.LocalDateTime;
            props.Set(PropertyBag.Key("SentOn"), date);
            if (!props.Has(PropertyBag.Key("ReceivedTime")))
            {
                props.Set(PropertyBag.Key("ReceivedTime"), date);
            }
            props.Set(PropertyBag.Key("ReadReceiptRequested"), message.Headers.Contains("Disposition-Notification-To"));
            item.Importance = message.Importance == MessageImportance.High ? OlImportance.olImportanceHigh
                : message.Importance == MessageImportance.Low ? OlImportance.olImportanceLow : OlImportance.olImportanceNormal;
            props.Set(PropertyBag.Key("HTMLBody"), message.HtmlBody);
            props.Set(PropertyBag.Key("Body"), message.TextBody);
            item.Data.Attachments.Clear();
            foreach (var entity in message.Attachments)
            {
                var attachment = new AttachmentData();
                using (var stream = new MemoryStream())
                {
                    var part = entity as MimePart;
                    if (part != null)
                    {
                        part.Content.DecodeTo(stream);
                    }
                    else
                    {
                        ((MessagePart)entity).Message.WriteTo(stream);
                    }
                    attachment.Content = stream.ToArray();
                }
                string name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? "attachment";
                attachment.Props.Set(PropertyBag.Key("FileName"), name);
                attachment.Props.Set("oom:Type", (int)OlAttachmentType.olByValue);
                item.Data.Attachments.Add(attachment);
            }
        }
    }
}
