/*
 * Checks that MailChimp.Subscriber writes list members to mailchimp-list-list1.json. The file sits
 * in a random temporary folder named by MAILCHIMP_LIST_FOLDER. Adding an email that is already on
 * the list should replace the member's merge fields, not add a second entry.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class SubscriberTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so the folder variable is still
        /// unset when this Subscriber is built. It is set before any test method runs.
        /// </summary>
        readonly MailChimp.Subscriber subscriber = new MailChimp.Subscriber("list1", "key-us1");

        public SubscriberTests()
        {
            Environment.SetEnvironmentVariable("MAILCHIMP_LIST_FOLDER", folder);
        }

        string ListFile { get { return Path.Combine(folder, "mailchimp-list-list1.json"); } }

        [Fact]
        public void AddsAMemberWithItsMergeFieldsAndUpdatesIt()
        {
            Assert.True(subscriber.AddDetails("ann@example.com", "Ann", "Lee", "ReaderSvg", "UK", "S-1"));
            string list = File.ReadAllText(ListFile);
            Assert.Contains("\"email\": \"ann@example.com\"", list);
            // "html" comes from the default email_type in listSubscribeParms.
            Assert.Contains("\"email_type\": \"html\"", list);
            Assert.Contains("\"SERIAL\": \"S-1\"", list);
            Assert.Contains("\"PRODUCT\": \"ReaderSvg\"", list);

            Assert.True(subscriber.AddDetails("ann@example.com", "Ann", "Lee", "ReaderWmf", "UK", "S-2"));
            list = File.ReadAllText(ListFile);
            // A single match of the address means the second call updated the existing member
            // rather than appending another.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(list, "ann@example.com"));
            Assert.Contains("\"SERIAL\": \"S-2\"", list);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MAILCHIMP_LIST_FOLDER", null);
            // The folder exists only if a call created it, so it is checked before the recursive
            // delete.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
