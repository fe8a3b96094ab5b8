/*
 * Starts the Redirects site once for the whole test class and drives it over HTTP as a browser
 * would. Site waits until admin.aspx answers. RedirectsTests gets that single Site through
 * IClassFixture, so all its tests share one running site and one database, and each test uses
 * alias names of its own so that their order doesn't matter. Requests carry the alias as the Host
 * header, and form posts replay the page's hidden fields as WebForms postbacks expect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace QUAMEDOR.Tests
{
    // The Redirects site (001) on a copy of its built folder with a fresh database, started by the
    // README's start.sh on ports of its own.
    public class Site : IDisposable
    {
        readonly string folder = Repo.NewFolder("001_QUAMEDORRedirects/src");
        readonly Process host;
        /// <summary>
        /// Redirects are not followed, so tests can read the 302 status and the Location header.
        /// </summary>
        readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        readonly string address;

        public Site()
        {
            int port = FreePort();
            address = "http://127.0.0.1:" + port + "/";
            string data = System.IO.Path.Combine(folder, "App_Data");
            if (System.IO.Directory.Exists(data))
                System.IO.Directory.Delete(data, true);
            ProcessStartInfo start = Repo.Command("bash", Repo.Root, "001_QUAMEDORRedirects/start.sh");
            start.Environment["PORT"] = port.ToString();
            start.Environment["FCGI_PORT"] = FreePort().ToString();
            start.Environment["SITE"] = folder;
            host = Process.Start(start);
            // The site gets at most 120 tries, half a second apart, which is about a minute. If it
            // never answers, the constructor still returns and the tests fail on their own
            // requests.
            for (int i = 0; i < 120 && !Answers(); i++)
                Thread.Sleep(500);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped at once so that
            // the site can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        bool Answers()
        {
            // While the site is still starting, refused connections raise HttpRequestException,
            // which counts as not ready.
            try { return Get("localhost", "admin.aspx").StatusCode == HttpStatusCode.OK; }
            catch (HttpRequestException) { return false; }
        }

        public HttpResponseMessage Get(string host, string path)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address + path.TrimStart('/'));
            request.Headers.Host = host;
            return http.Send(request);
        }

        public string Admin()
        {
            return Get("localhost", "admin.aspx").Content.ReadAsStringAsync().Result;
        }

        // Posts admin.aspx back from the page that was read, with its hidden fields and these fields.
        public HttpResponseMessage PostBack(string page, params string[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Only hidden inputs written with type, then name, then value are matched. Their
            // values are HTML-decoded because the page writes them encoded.
            foreach (Match input in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\""))
                form[input.Groups[1].Value] = WebUtility.HtmlDecode(input.Groups[2].Value);
            // fields holds name and value pairs, and each pair replaces any hidden field of the
            // same name.
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return http.PostAsync(address + "admin.aspx", new FormUrlEncodedContent(form)).Result;
        }

        public static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, so processes launched by start.sh stop too.
            host.Kill(true);
            System.IO.Directory.Delete(folder, true);
        }
    }

    public class RedirectsTests : IClassFixture<Site>
    {
        readonly Site site;

        public RedirectsTests(Site site)
        {
            this.site = site;
        }

        HttpResponseMessage Add(string name, string url, string requestor)
        {
            // Each add reads a fresh admin page for its hidden fields and always posts the alias
            // as active.
            return site.PostBack(site.Admin(), "txtName", name, "txtUrl", url, "txtRequestor", requestor, "chkActive", "on", "btnSubmit", "Submit");
        }

        [Fact]
        public void RedirectsAnAliasAndAMissingPageUnderIt()
        {
            Add("docs.localhost", "http://example.org/docs/default.aspx", "alice");

            Assert.Equal("http://example.org/docs", site.Get("docs.localhost", "/").Headers.Location.OriginalString);
            // A missing page is first sent to the local error path. A second request then maps
            // that path onto the target's folder, and a path without a leading slash (guide) falls
            // back to the bare target.
            Assert.Equal("/default.aspx?aspxerrorpath=/guide/intro.aspx", site.Get("docs.localhost", "/guide/intro.aspx").Headers.Location.OriginalString);
            Assert.Equal("http://example.org/docs/guide/intro.aspx", site.Get("docs.localhost", "/default.aspx?aspxerrorpath=/guide/intro.aspx").Headers.Location.OriginalString);
            Assert.Equal("http://example.org/docs", site.Get("docs.localhost", "/default.aspx?aspxerrorpath=guide").Headers.Location.OriginalString);
            // The message names only the first label of the host, nosuch.
            Assert.Contains("The redirect for nosuch does not exist in the database.", Site.Body(site.Get("nosuch.localhost", "/")));
        }

        [Fact]
        public void AddsARedirectThatTheGridLists()
        {
            Assert.Equal(HttpStatusCode.Redirect, Add("wiki", "http://example.org/wiki/", "bob").StatusCode);
            Assert.Contains("<td>wiki</td><td>http://example.org/wiki/</td><td>bob</td><td>True</td>", site.Admin());

            Assert.Contains("Make sure to fill in all fields.", Site.Body(Add("blog", "", "bob")));
            // wiki.localhost clashes with the alias wiki added above, so alias names are expected
            // to match on their first label.
            Assert.Contains("This alias name already exists in the database.", Site.Body(Add("wiki.localhost", "http://example.org/other", "carol")));
            Assert.DoesNotContain("http://example.org/other", site.Admin());
        }

        [Fact]
        public void SearchesAndUpdatesARedirect()
        {
            Add("news", "http://example.org/news", "dave");
            Add("press", "http://example.org/press", "erin");
            string page = site.Admin();
            // The update button appears only after a search has found an alias.
            Assert.DoesNotContain("btnUpdate", page);
            Assert.Contains("The alias was not found.", Site.Body(site.PostBack(page, "txtName_search", "nothing", "btnSearch", "Search")));

            string found = Site.Body(site.PostBack(page, "txtName_search", "news", "btnSearch", "Search"));
            Assert.Contains("value=\"http://example.org/news\"", found);
            Assert.Contains("value=\"dave\"", found);
            Assert.Contains("name=\"btnUpdate\"", found);

            // Renaming news to the existing alias press is refused.
            string held = Site.Body(site.PostBack(found, "txtName_search", "press", "txtUrl_search", "http://example.org/moved", "txtRequestor_search", "dave", "btnUpdate", "Update"));
            Assert.Contains("This alias name already exists in the database.", held);
            // The post carries no chkActive, so the unchecked box makes the updated redirect
            // inactive, which the grid shows as False.
            Assert.Equal(HttpStatusCode.Redirect, site.PostBack(found, "txtName_search", "news", "txtUrl_search", "http://example.org/moved", "txtRequestor_search", "frank", "btnUpdate", "Update").StatusCode);
            Assert.Contains("<td>news</td><td>http://example.org/moved</td><td>frank</td><td>False</td>", site.Admin());
        }
    }
}
