// Stands in for SharePoint's SMS (Office Mobile Service) account of a web application
// (Microsoft.SharePoint.MobileMessage.SPMobileMessagingAccount). Farm file, inside <WebApplication> or <CentralAdministration>:
//   <SmsAccount ServiceUrl="https://sms.example/oms.asmx" UserId="..." Password="..."/>
// An account is valid when its service URL is an absolute http(s) URL and it has a user id and a password.
using System;
using System.Xml.Linq;

namespace Microsoft.SharePoint.MobileMessage
{
    public sealed class SPMobileMessagingAccount
    {
        internal SPMobileMessagingAccount(XElement element)
        {
            ServiceUrl = (string)element.Attribute("ServiceUrl");
            UserId = (string)element.Attribute("UserId");
            Password = (string)element.Attribute("Password");
        }

        public string ServiceUrl { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }

        public bool IsValidAccount()
        {
            Uri url;
            return Uri.TryCreate(ServiceUrl, UriKind.Absolute, out url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(Password);
        }
    }
}
