/*
 * Checks single behaviours that the jobs rely on. A new dial-up connection's proxy settings are
 * written through WinINET and read back by a second instance. A child process started without
 * waiting must finish even when it writes a lot of output. The Process Logger's report sections
 * must appear only after Stop and disappear after CleanUp.
 */
using System;
using System.Diagnostics;
using System.Xml;
using IEDiagDLL;
using Xunit;

namespace IEDiag.Tests
{
    /// <summary>
    /// Rules the jobs rest on: the connection settings written and read back through WinINET,
    /// the launching of the Windows programs, and the Process Logger's report sections.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ConnectionSettingsRoundTripThroughWinINET()
        {
            // A fresh GUID in the name keeps each run away from any existing connection's
            // settings.
            string name = "Dial-up " + Guid.NewGuid().ToString("N");
            WinINETProxyInfo written = new WinINETProxyInfo(name);
            Assert.True(written.GetFromWinINET());
            // A new connection reads as direct access allowed with no manual proxy.
            Assert.True(written.bAllowDirect);
            Assert.False(written.bUseManualProxies);

            written.bUseManualProxies = true;
            written.sHttpProxy = "web:8080";
            // A chained assignment gives the HTTPS, FTP and SOCKS proxies the same value.
            written.sHttpsProxy = written.sFtpProxy = written.sSocksProxy = "other:1080";
            written._sHostsThatBypass = "<local>";
            Assert.True(written.SetToWinINET());

            // A second instance proves the values came back through WinINET and not from the first
            // object's fields.
            WinINETProxyInfo read = new WinINETProxyInfo(name);
            Assert.True(read.GetFromWinINET());
            Assert.True(read.bUseManualProxies && read.bAllowDirect && !read.bAutoDetect);
            Assert.Equal("web:8080", read.sHttpProxy);
            Assert.Equal("other:1080", read.sSocksProxy);
            Assert.Equal("<local>", read._sHostsThatBypass);
            // GetUsersProxySettings returns the combined string, protocol=proxy pairs in
            // alphabetical order joined by ';', and it comes back in sSocksProxy.
            Assert.Equal("ftp=other:1080;http=web:8080;https=other:1080;socks=other:1080", read.GetUsersProxySettings().sSocksProxy);
        }

        [Fact]
        public void ProcessStartedWithoutWaitingIsNotBlockedByItsOutput()
        {
            // seq 300000 writes a few megabytes to standard output; the child must still exit
            // within 30 seconds even though nothing here reads that output.
            Process child = GeneralUtils.LaunchProcess("sh", "-c \"seq 300000\"", -1, false);
            Assert.True(child.WaitForExit(30000));
        }

        [Fact]
        public void ProcessLoggerSectionsExistOnlyBetweenStopAndCleanUp()
        {
            CAProcessLogger logger = new CAProcessLogger();
            logger.Init(null);
            Assert.True(logger.Execute());
            // There is no SolicitedData before Stop, even though Execute has succeeded.
            Assert.Null(logger.GetLogSectionAsXml(IEDiagLogSectionType.SolicitedData));

            Assert.True(logger.Stop());
            XmlDocument data = logger.GetLogSectionAsXml(IEDiagLogSectionType.SolicitedData);
            Assert.Equal("ProcessLogInformation", data.DocumentElement.Name);
            // The section exists after Stop but holds no ProcessEvents, and the Errors section
            // explains why.
            Assert.Null(data.SelectSingleNode("//ProcessEvents"));
            Assert.NotEmpty(logger.GetLogSectionAsXml(IEDiagLogSectionType.Errors).DocumentElement.InnerText);

            logger.CleanUp();
            // CleanUp discards the sections, so asking for one afterwards gives null.
            Assert.Null(logger.GetLogSectionAsXml(IEDiagLogSectionType.Errors));
        }
    }
}
