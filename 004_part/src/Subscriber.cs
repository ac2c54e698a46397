/*
 * Subscribes one email address to a list through the listSubscribe call, passing name, product,
 * country and serial as merge fields. The list ID and API key are set once at construction and
 * reused by every AddDetails call.
 */
using System.Collections.Generic;
using PerceptiveMCAPI;
using PerceptiveMCAPI.Methods;
using PerceptiveMCAPI.Types;

namespace MailChimp
{
    public  class Subscriber
    {
        string Apikey;
        string ListID;

        /// <summary>
        /// Both values are stored as given, with no null or empty check here.
        /// </summary>
        public Subscriber(string listID, string apiKey)
        {
            Apikey = apiKey;
            ListID = listID;
        }


        public bool AddDetails(string EmailID,string fName, string lName, string product, string country, string sno)
        {
            try
            {
                listSubscribe sub = new listSubscribe();
                Dictionary<string, object> merVal = new Dictionary<string, object>();
                merVal.Add("FNAME", fName);
                merVal.Add("LNAME", lName);
                merVal.Add("PRODUCT", product);
                merVal.Add("COUNTRY", country);
                merVal.Add("SERIAL", sno);

                // With update_existing set, an address already on the list is updated with these
                // merge fields, and double_optin is off.
                listSubscribeParms parms = new listSubscribeParms
                {
                    apikey = Apikey,
                    id = ListID,
                    email_address = EmailID,
                    double_optin = false,
                    email_type = EnumValues.emailType.html,
                    replace_interests = true,
                    send_welcome = true,
                    update_existing = true,
                    merge_vars = merVal

                };
                listSubscribeInput input = new listSubscribeInput(parms);
                listSubscribeOutput output = sub.Execute(input);

                // Exceptions from Execute reach the caller.
                return output.result;

            }
            catch
            { throw; }
        }
    }
}
