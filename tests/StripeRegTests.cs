/*
 * Each test runs StripeReg's Main against a StripeStandIn on a loopback port. xUnit builds a new
 * instance per test, so the constructor and Dispose run around every test and each test gets its
 * own StripeStandIn and error file. The URL reaches the program only through the process-wide
 * STRIPE_API_BASE variable, which Dispose clears.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class StripeRegTests : IDisposable
    {
        readonly StripeStandIn.StripeStandIn standIn;
        readonly string errorFile = Path.GetTempFileName();
        /// <summary>
        /// Using next year keeps the card's expiry date in the future whenever the tests run.
        /// </summary>
        static readonly string NextYear = (DateTime.UtcNow.Year + 1).ToString();

        public StripeRegTests()
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped so that
            // StripeStandIn can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            standIn = new StripeStandIn.StripeStandIn(port);
            Environment.SetEnvironmentVariable("STRIPE_API_BASE", standIn.BaseAddress);
        }

        int Run(string cardNumber, string type)
        {
            // The arguments are positional; the test expects the "1999" argument as a charge
            // amount of 1999 in usd.
            return ProgramRunner.RunMain("StripeReg.Program, StripeReg", "Jane Doe", "E-42", cardNumber, NextYear, "12", "123",
                                         "1999", "sk_test_standin", errorFile, type);
        }

        [Fact]
        public void PaidChargeExitsWithTenAndIsRecorded()
        {
            standIn.Paid = true;

            Assert.Equal(10, Run("4242424242424242", "2"));

            var charge = Assert.Single(standIn.Charges);
            Assert.Equal(1999, charge.Amount);
            Assert.Equal("usd", charge.Currency);
            Assert.Equal("Charge for Jane Doe (Logo Creation: E-42)", charge.Description);
        }

        [Fact]
        public void RefusedCardWritesTheCardErrorAndExitsWithMinusOne()
        {
            // This number differs from the paid test's number only in its last digit, which breaks
            // its Luhn check digit.
            Assert.Equal(-1, Run("4242424242424241", "1"));

            Assert.Equal("Your card number is incorrect.", File.ReadAllText(errorFile));
            Assert.Empty(standIn.Charges);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STRIPE_API_BASE", null);
            standIn.Dispose();
            File.Delete(errorFile);
        }
    }
}
