// REPLACEMENT, not MailChimp: a small working stand-in of the PerceptiveMCAPI wrapper's listSubscribe
// call and of the MailChimp list it talks to. Each list's members (email, email type, merge fields,
// status) are kept in a JSON file "mailchimp-list-ID.json" in the folder named by the environment
// variable MAILCHIMP_LIST_FOLDER, else in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using PerceptiveMCAPI.Types;

namespace PerceptiveMCAPI.Methods
{
    public class ListMember
    {
        public string email { get; set; }
        public string email_type { get; set; }
        public string status { get; set; }
        public Dictionary<string, string> merges { get; set; }
    }

    public class listSubscribe
    {
        static readonly Regex EmailAddress = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        static readonly object FileLock = new object();

        public static string ListFile(string listId)
        {
            string folder = Environment.GetEnvironmentVariable("MAILCHIMP_LIST_FOLDER");
            return Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, "mailchimp-list-" + listId + ".json");
        }

        /// <summary>
        /// Keeps the list in a local JSON file instead of calling the MailChimp API, and sends no
        /// mail: double opt-in only marks the member pending. Bad input, or an existing member
        /// without update_existing, gives result false with no error, where the real call reports
        /// an API error.
        /// </summary>
        public listSubscribeOutput Execute(listSubscribeInput input)
        {
            var parms = input.parms;
            var output = new listSubscribeOutput();
            if (string.IsNullOrEmpty(parms.apikey) || string.IsNullOrEmpty(parms.id)
                || parms.email_address == null || !EmailAddress.IsMatch(parms.email_address))
                return output;

            lock (FileLock)
            {
                string file = ListFile(parms.id);
                var members = File.Exists(file)
                    ? JsonSerializer.Deserialize<List<ListMember>>(File.ReadAllText(file))
                    : new List<ListMember>();
                var member = members.FirstOrDefault(m => string.Equals(m.email, parms.email_address, StringComparison.OrdinalIgnoreCase));
                if (member != null && !parms.update_existing)
                    return output;
                if (member == null)
                {
                    member = new ListMember { email = parms.email_address, merges = new Dictionary<string, string>(),
                                              status = parms.double_optin ? "pending" : "subscribed" };
                    members.Add(member);
                }
                member.email_type = parms.email_type.ToString();
                foreach (var merge in parms.merge_vars ?? new Dictionary<string, object>())
                    member.merges[merge.Key] = Convert.ToString(merge.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonSerializer.Serialize(members, new JsonSerializerOptions { WriteIndented = true }));
            }
            output.result = true;
            return output;
        }
    }
}
