// Example: subscribe one customer to a MailChimp list through MailChimp.Subscriber.
// Usage: Subscribe LIST_ID API_KEY EMAIL FIRST_NAME LAST_NAME PRODUCT COUNTRY SERIAL
using System;

if (args.Length != 8)
{
    Console.Error.WriteLine("usage: Subscribe LIST_ID API_KEY EMAIL FIRST_NAME LAST_NAME PRODUCT COUNTRY SERIAL");
    return 2;
}
bool added = new MailChimp.Subscriber(args[0], args[1]).AddDetails(args[2], args[3], args[4], args[5], args[6], args[7]);
Console.WriteLine(added);
return added ? 0 : 1;
