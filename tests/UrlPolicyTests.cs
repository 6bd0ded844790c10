/*
 * Checks UrlPolicy's link classifications: the service's own pages, viewer pages, device access
 * pages, agent download links with their mode, external links fit to open, and settings servers.
 * Each Theory changes a valid link in one place and expects refusal, which pins down the accepted
 * forms exactly.
 */
using Xunit;

namespace MiraRix.Tests
{
    public class UrlPolicyTests
    {
        /// <summary>
        /// The valid download link has three query parameters: id=4, an 8-character meshid and
        /// installflags=1. The refusal cases change these one at a time.
        /// </summary>
        const string Download = "https://lorreza.com/control/meshagents?id=4&meshid=abcdefgh&installflags=1";

        [Fact]
        public void ClassifiesLinksAndShowsTheirDestination()
        {
            Assert.True(UrlPolicy.IsTrustedPage("https://lorreza.com/ayuda"));
            Assert.True(UrlPolicy.IsViewer("https://lorreza.com/control/sharing"));
            Assert.False(UrlPolicy.IsViewer("https://lorreza.com/control/other"));
            // An external link passes only on another host and without a query. DisplayDestination
            // drops the query and fragment, and text that does not parse yields the fixed Spanish
            // refusal.
            Assert.True(UrlPolicy.IsSafeExternal("https://example.org/a"));
            Assert.False(UrlPolicy.IsSafeExternal("https://example.org/a?b=1"));
            Assert.False(UrlPolicy.IsSafeExternal("https://lorreza.com/a"));
            Assert.Equal("https://example.org/a", UrlPolicy.DisplayDestination("https://example.org/a?b=1#c"));
            Assert.Equal("enlace no permitido", UrlPolicy.DisplayDestination("no es un enlace"));
        }

        /// <summary>
        /// Refused cases: a leading space, a backslash, a control character, user info before the
        /// host, plain http, an explicit port and a subdomain.
        /// </summary>
        [Theory]
        [InlineData(" https://lorreza.com/")]
        [InlineData("https://lorreza.com/\\ayuda")]
        [InlineData("https://lorreza.com/a\u0001")]
        [InlineData("https://lorreza.com@lorreza.com/")]
        [InlineData("http://lorreza.com/")]
        [InlineData("https://lorreza.com:8443/")]
        [InlineData("https://www.lorreza.com/")]
        public void RefusesWhatIsNotAPageOfTheService(string link)
        {
            Assert.False(UrlPolicy.IsTrustedPage(link));
        }

        [Fact]
        public void ReadsTheDeviceIdInLowerCase()
        {
            string deviceId;
            // An upper-case GUID is accepted and returned in lower case; both the acceso and the
            // instalador pages qualify.
            Assert.True(UrlPolicy.TryDeviceAccessPage("https://lorreza.com/conectar/3F2504E0-4F89-11D3-9A0C-0305E82C3301/acceso/", out deviceId));
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", deviceId);
            Assert.True(UrlPolicy.TryDeviceAccessPage("https://lorreza.com/conectar/3F2504E0-4F89-11D3-9A0C-0305E82C3301/instalador/", out deviceId));
        }

        /// <summary>
        /// Refused cases: no trailing slash, an extra segment, a query, the zero GUID and another
        /// page name. In each case deviceId comes back null.
        /// </summary>
        [Theory]
        [InlineData("/conectar/3f2504e0-4f89-11d3-9a0c-0305e82c3301/acceso")]
        [InlineData("/conectar/3f2504e0-4f89-11d3-9a0c-0305e82c3301/acceso/x/")]
        [InlineData("/conectar/3f2504e0-4f89-11d3-9a0c-0305e82c3301/acceso/?a=1")]
        [InlineData("/conectar/00000000-0000-0000-0000-000000000000/acceso/")]
        [InlineData("/conectar/3f2504e0-4f89-11d3-9a0c-0305e82c3301/otro/")]
        public void RefusesOtherDevicePages(string path)
        {
            string deviceId;
            Assert.False(UrlPolicy.TryDeviceAccessPage("https://lorreza.com" + path, out deviceId));
            Assert.Null(deviceId);
        }

        [Fact]
        public void ReadsTheDownloadMode()
        {
            AgentMode mode;
            Assert.True(UrlPolicy.TryAgentDownload(Download, out mode));
            Assert.Equal(AgentMode.Temporary, mode);
            // Parameter order does not matter here, and installflags=2 gives Permanent.
            Assert.True(UrlPolicy.TryAgentDownload("https://lorreza.com/control/meshagents?installflags=2&meshid=abcdefgh&id=4", out mode));
            Assert.Equal(AgentMode.Permanent, mode);
            Assert.True(UrlPolicy.IsAgentDownload(Download));
        }

        /// <summary>
        /// Refused cases: installflags missing, a repeated id, an extra parameter, another id
        /// value, a 7-character meshid, installflags=3, an encoded newline and a fragment.
        /// </summary>
        [Theory]
        [InlineData("&installflags=1", "")]
        [InlineData("id=4", "id=4&id=4")]
        [InlineData("id=4", "id=4&x=1")]
        [InlineData("id=4", "id=5")]
        [InlineData("abcdefgh", "abcdefg")]
        [InlineData("installflags=1", "installflags=3")]
        [InlineData("abcdefgh", "abcdefgh%0A")]
        [InlineData("installflags=1", "installflags=1#x")]
        public void RefusesOtherDownloadLinks(string find, string replace)
        {
            Assert.False(UrlPolicy.IsAgentDownload(Download.Replace(find, replace)));
        }

        /// <summary>
        /// Each case breaks one part of the accepted server address: ws instead of wss, another
        /// domain, a port, another path or a query.
        /// </summary>
        [Theory]
        [InlineData("ws://lorreza.com/control/agent.ashx")]
        [InlineData("wss://lorreza.net/control/agent.ashx")]
        [InlineData("wss://lorreza.com:8443/control/agent.ashx")]
        [InlineData("wss://lorreza.com/control/other.ashx")]
        [InlineData("wss://lorreza.com/control/agent.ashx?a=1")]
        public void RefusesOtherSettingsServers(string server)
        {
            Assert.False(UrlPolicy.IsMeshServer(server));
        }
    }
}
