/*
 * Runs the network repair sequences one at a time, as the Networking troubleshooter chains them.
 * Each Run call takes the list of sequences already run as its third argument and reads their
 * logs. FailedRenew builds a renew sequence whose log already holds a failure message, so a later
 * sequence can react to it without running ipconfig. WindowTests.AnswerDialogs clicks OK on any
 * prompt a sequence shows, and Log holds what each run wrote.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IEDiagDLL;
using Xunit;

namespace IEDiag.Tests
{
    /// <summary>
    /// The network repair sequences, run as the Networking troubleshooter chains them, with their
    /// prompts answered OK.
    /// </summary>
    public class RepairSequenceTests
    {
        /// <summary>
        /// An "IPConfig Renew" run that failed, its log holding the given text.
        /// </summary>
        private class FailedRenew : IPConfigRenewSequence
        {
            internal FailedRenew(string text)
            {
                // Only the log is filled; the sequence itself is never run.
                AddToLog(text);
            }
        }

        [Fact]
        public void RenewIsNotNeededWithAStaticIPv4Address()
        {
            IPConfigRenewSequence renew = new IPConfigRenewSequence();
            using (WindowTests.AnswerDialogs(null, new List<Form>()))
            {
                // With empty NetworkProperties the renew is not needed, and it logs why instead of
                // running.
                Assert.Equal(NetworkSequence.Result.NotApplicable, renew.Run(new NetworkProperties(), null, new List<NetworkSequence>()));
            }
            Assert.Contains("is a proper IPv4 address", renew.Log);
        }

        [Fact]
        public void NetshResetsThatFailAreErrors()
        {
            ResetWinsockProtocolSequence winsock = new ResetWinsockProtocolSequence();
            List<NetworkSequence> failed = new List<NetworkSequence> { new FailedRenew("An error occurred while renewing interface Local Area Connection : The requested service provider could not be loaded or initialized.") };
            // The Winsock reset finds the Winsock error text in the earlier renew's log and
            // reports Error.
            Assert.Equal(NetworkSequence.Result.Error, winsock.Run(null, null, failed));
            Assert.Contains("Winsock error message found", winsock.Log);

            RestoreTcpIpStackSequence stack = new RestoreTcpIpStackSequence();
            using (WindowTests.AnswerDialogs(null, new List<Form>()))
            {
                // The stack restore is given the Winsock reset that failed and must also end in
                // Error, logging that the stack was not reset.
                Assert.Equal(NetworkSequence.Result.Error, stack.Run(null, null, new List<NetworkSequence> { winsock }));
            }
            Assert.Contains("did not reset the TCP/IP stack", stack.Log);
        }
    }
}
