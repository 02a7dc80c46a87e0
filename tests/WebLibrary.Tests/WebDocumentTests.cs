using System;
using System.IO;
using Xunit;

namespace WebLibrary.Tests
{
	public class WebDocumentTests
	{
		/// <summary>
		/// Holds a doctype, a script containing "&lt;", a comment, unquoted and single-quoted
		/// attributes, a nested list, void tags and one form.
		/// </summary>
		private const string Page =
			"<!DOCTYPE html>\n<html><head><title>T</title><script>if (a<b) {}</script></head>\n" +
			"<body><!-- note --><p>Hello <b>world</b></p><a href=\"/next.html\" class=link>Next</a>\n" +
			"<ul id=\"list\"><li>one</li><li><ul><li>two</li></ul></li></ul><br/><img src='i.png'>\n" +
			"<form name=\"search\" action=\"find.html\" method=\"post\"><input type=\"text\" name=\"q\" value=\"x\"></form>\n" +
			"</body></html>";

		/// <summary>
		/// Holds one form whose controls sit inside a table, so they are not direct children of the
		/// form.
		/// </summary>
		private const string Fields =
			"<form name=\"f\" action=\"/go?lang=en\">\n<table><tr><td>\n" +
			"<input type=\"text\" name=\"t\" value=\"a b\"><input type=\"hidden\" name=\"h\" value=\"&amp;\">\n" +
			"<input type=\"checkbox\" name=\"c1\" checked><input type=\"checkbox\" name=\"c2\">\n" +
			"<input type=\"radio\" name=\"r\" value=\"1\"><input type=\"radio\" name=\"r\" value=\"2\" checked>\n" +
			"<select name=\"s1\"><option value=\"x\">X</option><option selected value=\"y\">Y</option></select>\n" +
			"<select name=\"s2\" value=\"none\"><option value=\"z\">Z</option></select>\n" +
			"<textarea name=\"ta\">long text</textarea>\n" +
			"<input type=\"submit\" name=\"go\" value=\"Go\"><input type=\"submit\" name=\"go\" value=\"Stop\">\n" +
			"<input type=\"image\" name=\"map\" x=\"3\" y=\"4\">\n" +
			"</td></tr></table></form>";

		/// <summary>
		/// Every parsed page gets the same base address, so relative links and form actions resolve
		/// against host:81 and folder /dir/.
		/// </summary>
		private static WebDocument Parse(string Html, WebSession Session = null)
		{
			return new WebDocument("http2://host:81/dir/page.html", Html, Session ?? new WebSession());
		}

		[Fact]
		public void PageParsesIntoElementsTextAndForms()
		{
			WebDocument document = Parse(Page);
			// Body acts as the root that holds the whole page, so the html element is one of its
			// direct children.
			HTMLElement html = document.Body.AllGetElements("html", null, null)[0];
			Assert.Contains(html, document.Body.SubElements);
			Assert.Equal("/next.html", document.Body.AllGetElements("a", null, null)[0].Properties["href"]);
			// The uppercase "A" still finds the a element, so tag lookup ignores case.
			Assert.Equal("link", document.Body.AllGetElements("A", null, null)[0].Properties["class"]);
			Assert.Equal("Next", document.Body.AllGetElements("a", null, null)[0].InnerText);
			// The third argument selects by id, so this finds the outer list only.
			HTMLElement list = document.Body.AllGetElements("ul", null, "list")[0];
			// The outer ul has two direct li children, while the search at the next line descends
			// and finds three, the nested "two" being last.
			Assert.Equal(2, list.SubElements.Count);
			Assert.Equal(3, list.AllGetElements("li", null, null).Count);
			Assert.Equal("two", list.AllGetElements("li", null, null)[2].InnerText);
			Assert.Equal("Hello world", document.Body.AllGetElements("p", null, null)[0].InnerText);
			// Script content is kept as raw text, so "<b" inside it is not read as a tag.
			Assert.Equal("if (a<b) {}", document.Body.AllGetElements("script", null, null)[0].InnerText);
			Assert.Equal("i.png", document.Body.AllGetElements("img", null, null)[0].Properties["src"]);
			// Body text joins the pieces of separate elements with spaces: the title "T", then the
			// script text.
			Assert.StartsWith("T if (a", document.Body.InnerText);
			Assert.Contains("Hello world Next", document.Body.InnerText);

			HTMLForm form = document.Forms["search"];
			Assert.Null(document.Forms["missing"]);
			Assert.Equal("search", form.Name);
			Assert.Equal("find.html", form.Action);
			Assert.Equal("post", form.Method);
			// InnerHTML is the source between the form tags, and OuterHTML adds the original start
			// tag and end tag around it.
			Assert.Equal("<input type=\"text\" name=\"q\" value=\"x\">", form.InnerHTML);
			Assert.Equal("<form name=\"search\" action=\"find.html\" method=\"post\">" + form.InnerHTML + "</form>", form.OuterHTML);
			Assert.Equal("", form.InnerText);
			Assert.Single(form.AllElements);
		}

		[Fact]
		public void TopLevelFormEndingThePageIsClosed()
		{
			// The form's text keeps the trailing space of "Find ", and unquoted attribute values
			// are accepted.
			WebDocument document = Parse("<form name=a action=x.html>Find <input name=q></form>");
			Assert.Equal("Find ", document.Forms["a"].InnerText);
			Assert.Equal("q", document.Forms["a"].GetElement("input", null, null, 0).Properties["name"]);
			// a form start tag without attributes, and a closing tag that closes no form
			Assert.Equal("q=1", Parse("<form><input name=q value=1></form>").Forms[""].GetUrlEncodedParameters());
			// The stray </form> before any form is open is ignored, and a form without a name is
			// stored under the empty key.
			Assert.Equal("q=1", Parse("</form><div><form><input name=q value=1></form></div>").Forms[""].GetUrlEncodedParameters());
		}

		[Fact]
		public void ClosingTagsVoidTagsAndTextareasFollowTheirRules()
		{
			// Tag and attribute names are lowercased while values keep their case. The stray </i>
			// inside span is dropped, giving text "ab". hr is void and gets no children, so div
			// has four children: span, hr and two textareas. A textarea's own value attribute wins
			// over its typed text; without one, the text becomes its value.
			WebDocument document = Parse("<DIV Class=Box><span>a</i>b</span><hr><TextArea name=t value=kept>typed</TextArea><textarea name=u>typed</textarea></DIV>");
			HTMLElement div = document.Body.SubElements[0];
			Assert.Equal("div", div.Tag);
			Assert.Equal("Box", div.Properties["class"]);
			Assert.Equal(4, div.SubElements.Count);
			Assert.Equal("ab", div.SubElements[0].InnerText);
			Assert.Empty(div.SubElements[1].SubElements);
			Assert.Equal("kept", div.AllGetElements("textarea", "t", null)[0].Properties["value"]);
			Assert.Equal("typed", div.AllGetElements("textarea", "u", null)[0].Properties["value"]);
			// An attribute with no name before "=" is rejected.
			Assert.Throws<ApplicationException>(() => Parse("<p =x>"));
		}

		[Fact]
		public void MalformedHtmlThrowsUnlessTolerated()
		{
			WebSession session = new WebSession();
			Assert.Throws<ApplicationException>(() => Parse("<div><p>open</div>", session));
			session.TolerateNoClosingTags = true;
			// With TolerateNoClosingTags the unclosed p ends at </div>, leaving div and span as
			// the two body children.
			WebDocument document = Parse("<div><p>open</div><span>after</span>", session);
			Assert.Equal("open", document.Body.AllGetElements("p", null, null)[0].InnerText);
			Assert.Equal(2, document.Body.SubElements.Count);

			Assert.Throws<ApplicationException>(() => Parse("<a href=\"x>link</a>", session));
			// A missing closing quote still throws while only closing tags are tolerated.
			Assert.Throws<ApplicationException>(() => Parse("<a href=\"x title=y>link</a>", session));
			session.TolerateNoClosingQuotes = true;
			// With TolerateNoClosingQuotes the open value stops at the space, giving href "x".
			Assert.Equal("x", Parse("<a href=\"x title=y>link</a>", session).Body.SubElements[0].Properties["href"]);

			session.TolerateExtraClosingQuotes = true;
			// The doubled quote after "x" is skipped, so the following title attribute still
			// parses.
			HTMLElement a = Parse("<a href=\"x\"\" title=\"y\">link</a>", session).Body.SubElements[0];
			Assert.Equal("x", a.Properties["href"]);
			Assert.Equal("y", a.Properties["title"]);
		}

		[Fact]
		public void WriteParsedSavesTheHtml()
		{
			string file = Path.GetTempFileName();
			WebSession session = new WebSession();
			session.WriteParsed = true;
			session.ParsedFilename = file;
			Parse(Page, session);
			// The saved file holds the HTML exactly as it was passed in.
			Assert.Equal(Page, File.ReadAllText(file));
			File.Delete(file);
		}

		[Fact]
		public void FormFieldsFollowTheSubmitRules()
		{
			WebDocument document = Parse("<html><body>" + Fields + "</body></html>");
			HTMLForm form = document.Forms["f"];
			// GetElements and GetElement look only at direct children, where only the table sits;
			// AllGetElement searches deeper, and index 1 picks the second "go" button.
			Assert.Single(form.GetElements("table", null, null));
			Assert.Null(form.GetElement("input", "t", null, 0));
			Assert.Equal("a b", form.AllGetElement("input", "t", null, 0).Properties["value"]);
			Assert.Equal("Stop", form.AllGetElement("input", "go", null, 1).Properties["value"]);
			Assert.Equal(2, form.AllGetElements("select", null, null).Count);
			int count = form.AllElements.Count;
			form.RescanAllElements();
			Assert.Equal(count, form.AllElements.Count);

			// Trace: "a b" becomes a+b, the hidden "&amp;" decodes to "&" and encodes as %26,
			// checked c1 without a value sends "on", c2 is skipped, radio r sends its checked "2",
			// s1 its selected "y", s2 falls back to its own value "none", and only the first
			// submit "go=Go" is sent while the image map is left out.
			Assert.Equal("t=a+b&h=%26&c1=on&r=2&s1=y&s2=none&ta=long+text&go=Go", form.GetUrlEncodedParameters());
			Assert.EndsWith("&go=Stop", form.GetUrlEncodedParameters("go", "Stop"));
			// Naming the image control sends its x and y attributes as map.x and map.y instead of
			// a submit button.
			Assert.EndsWith("&ta=long+text&map.x=3&map.y=4", form.GetUrlEncodedParameters("map", null));
			// The action already has a query, so the parameters are joined with "&".
			Assert.Equal("http2://host:81/go?lang=en&" + form.GetUrlEncodedParameters(), form.GetFormQuery());
			// An empty form with no action gives the page address followed by a bare "?".
			Assert.Equal("http2://host:81/dir/page.html?", Parse("<form name=n>\n</form>").Forms["n"].GetFormQuery());
			// Non-ASCII values are percent-encoded as UTF-8 bytes: é is two bytes %C3%A9, Ж is
			// %D0%96, and "&" and "=" are escaped.
			Assert.Equal("t=%C3%A9+%D0%96+%26%3D&c=yes", Parse("<form name=n><input name=t value=\"\u00e9 \u0416 &=\"><input type=checkbox name=c value=yes checked></form>").Forms["n"].GetUrlEncodedParameters());
		}

		[Fact]
		public void AddressesResolveAndEncode()
		{
			WebDocument document = Parse("");
			Assert.Equal("http2", document.Protocol);
			Assert.Equal("host:81", document.Domain);
			Assert.Equal("/dir/", document.Folder);
			Assert.Equal("page.html", document.Document);
			Assert.Equal("http2://host:81/dir/page.html", document.URL);
			Assert.Equal("https://other/x", document.GetAbsoluteURL("https://other/x"));
			Assert.Equal("http2://host:81/root.html", document.GetAbsoluteURL("/root.html"));
			Assert.Equal("http2://host:81/dir/sub/a.html", document.GetAbsoluteURL("sub/a.html"));
			Assert.Equal("http2://host:81/dir/a.html", document.GetAbsoluteURL("./a.html"));
			// "../" climbs from /dir/ back to the root of the host.
			Assert.Equal("http2://host:81/up.html", document.GetAbsoluteURL("../up.html"));
			Assert.Equal("http://h/a/c.html", WebDocument.GetAbsoluteURL("http://h/a/b/", "../c.html"));
			// A Windows path's backslashes come back as forward slashes.
			Assert.EndsWith("c:/docs/img/x.png", WebDocument.GetAbsoluteURL("c:\\docs\\page.htm", "img/x.png"));

			// HTMLEncode first decodes "&amp;" to "&", then form-encodes everything, so "&"
			// becomes %26 and the space becomes "+".
			Assert.Equal("a+b%2F%26%21", WebDocument.HTMLEncode("a b/&amp;!"));
			// Entities and percent escapes in either case decode alike, %E9 and %e9 each giving é.
			Assert.Equal("<\"&\u00e9\u00e9", WebDocument.HTMLDecode("&lt;&quot;&amp;%E9%e9"));
		}
	}
}
