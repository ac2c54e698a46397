// REPLACEMENT, not the PerceptiveMCAPI wrapper: the types of MailChimp's listSubscribe call that
// MailChimp.Subscriber uses, for the working replacement in ListSubscribe.cs.
using System.Collections.Generic;

namespace PerceptiveMCAPI
{
    public static class EnumValues
    {
        public enum emailType { html, text, mobile }
    }
}

namespace PerceptiveMCAPI.Types
{
    public class listSubscribeParms
    {
        public string apikey;
        public string id;
        public string email_address;
        public Dictionary<string, object> merge_vars = new Dictionary<string, object>();
        public EnumValues.emailType email_type = EnumValues.emailType.html;
        public bool double_optin = true;
        public bool update_existing;
        public bool replace_interests = true;
        public bool send_welcome;
    }

    public class listSubscribeInput
    {
        public listSubscribeParms parms;

        public listSubscribeInput(listSubscribeParms parms)
        {
            this.parms = parms;
        }
    }

    public class listSubscribeOutput
    {
        public bool result;
    }
}
