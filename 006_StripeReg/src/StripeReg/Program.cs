/*
 * Charges a payment card through Stripe using ten command-line arguments and reports the result
 * through the exit code. Main trims each argument and requires all ten to be non-empty. It then
 * creates a card token and a USD charge against that token, with a description chosen by the type
 * argument. A paid charge returns 10. Any other outcome with ten arguments writes the caught
 * exception message, or an empty string, to the error file path and returns -1.
 */
using System;
using System.Linq;
using System.IO;
using Stripe;

namespace StripeReg
{
    class Program
    {
        static int Main(string[] args)
        {

            string fullName, enrollmentNumber, cardNum, expYear, expMonth, cvc, price, privateKey, errorFilePath, type;
            bool success = false;
            string error = "";
            // The arguments are positional, in this order: name, enrollment number, card number,
            // expiry year, expiry month, CVC, price, key, error file path and type.
            if (args.Count() == 10) {
                try {
                    fullName = args[0].Trim();
                    enrollmentNumber = args[1].Trim();
                    cardNum = args[2].Trim();
                    expYear = args[3].Trim();
                    expMonth = args[4].Trim();
                    cvc = args[5].Trim();
                    price = args[6].Trim();
                    privateKey = args[7].Trim();
                    errorFilePath = args[8].Trim();
                    type = args[9].Trim();
                }
                catch (Exception)
                {
                    // If anything fails here, every field is reset to empty, so the check below
                    // rejects the input.
                    fullName = "";
                    enrollmentNumber = "";
                    cardNum = "";
                    expYear = "";
                    expMonth = "";
                    cvc = "";
                    price = "";
                    privateKey = "";
                    errorFilePath = "";
                    type = "";
                }
                // When any field is empty, no Stripe call is made and success stays false, so an
                // empty error text is written below.
                if (!string.IsNullOrEmpty(fullName) && !string.IsNullOrEmpty(enrollmentNumber) && !string.IsNullOrEmpty(cardNum) && !string.IsNullOrEmpty(expYear) && !string.IsNullOrEmpty(expMonth) && !string.IsNullOrEmpty(cvc) && !string.IsNullOrEmpty(price) && !string.IsNullOrEmpty(privateKey) && !string.IsNullOrEmpty(errorFilePath) && !string.IsNullOrEmpty(type)) {

                    try {
                        StripeConfiguration.SetApiKey(privateKey);
                        // When STRIPE_API_BASE is set, requests go to that host with the same key
                        // instead of the default endpoint.
                        var apiBase = Environment.GetEnvironmentVariable("STRIPE_API_BASE");
                        if (!string.IsNullOrEmpty(apiBase))
                            StripeConfiguration.StripeClient = new StripeClient(privateKey, apiBase: apiBase);

                        var tokenCreateOptions = new TokenCreateOptions
                        {
                            Card = new TokenCardOptions
                            {
                                Number = cardNum,
                                ExpYear = expYear,
                                ExpMonth = expMonth,
                                Cvc = cvc
                            }
                        };
                        var tokenService = new TokenService();
                        var token = tokenService.Create(tokenCreateOptions);

                        var description = "Charge for " + fullName + " (Graphic Design: " + enrollmentNumber + ")";
                        // Only type "2" selects Logo Creation; every other value keeps Graphic
                        // Design.
                        if (type == "2")
                        {
                            description = "Charge for " + fullName + " (Logo Creation: " + enrollmentNumber + ")";
                        }

                        // Amount is in cents for usd, so a price of "2500" charges $25.00. A
                        // non-numeric price makes int.Parse throw, and the message is caught
                        // below.
                        var options = new ChargeCreateOptions
                        {
                            Amount = int.Parse(price),
                            Currency = "usd",
                            Description = description,
                            Source = token.Id
                        };

                        var chargeService = new ChargeService();
                        var charge = chargeService.Create(options);

                        // A charge that is created but not paid leaves success false and the error
                        // empty.
                        if (charge.Paid)
                        {
                            success = true;
                        }
                    }
                    catch (Exception e)
                    {
                        error = e.Message;
                    }
                        
                }

                if (success)
                {
                    return 10;
                }
                
                // Write failures, such as an empty path, are ignored, and -1 is still returned.
                try
                {
                    System.IO.File.WriteAllText(errorFilePath, error);
                }
                catch (Exception)
                {
                    
                }     
            }

            return -1;

        }
    }
}
