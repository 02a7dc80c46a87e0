/*
 * Turns a fetched HTML page into a tree. The constructor splits the page address into protocol,
 * domain, folder and document. It then scans the markup, handing form tags to HTMLForm objects
 * kept in Forms and everything else to HTMLElement, whose results hang under one untagged root
 * Body. A second pass strips all tags to give that root its plain text. Static helpers decode
 * entities and %XX escapes, form-encode values with the session encoding, and resolve relative
 * links against a base address, while WebCookies is a string-keyed collection that accepts only
 * WebCookie values.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

namespace WebLibrary
{
	public class WebDocument
	{
		/// <summary>
		/// Parts of the page address, filled by the URL setter through GetParameters; folder always
		/// starts and ends with '/', and the URL getter joins the four back together.
		/// </summary>
		private string protocol,domain,folder,document,html;
		private HTMLElement body;
		private WebSession session;
		private HTMLForms forms;
		
		/// <summary>
		/// All parsing happens here, so the document is complete once constructed; a null HTML
		/// throws first, and an address GetParameters rejects throws from the URL setter.
		/// </summary>
		public WebDocument(string URL, string HTML, WebSession Session)
		{
			if(HTML == null)
			{
				throw new ApplicationException("Null HTML passed to WebDocument constructor");
			}
			session = Session;
			// When the session asks for it, the raw page is saved to ParsedFilename before
			// parsing; any write error is swallowed, so saving never stops the parse.
			if(session.WriteParsed && session.ParsedFilename.Length > 0)
			{
				try
				{
					StreamWriter w = new StreamWriter(session.ParsedFilename,false);
					w.Write(HTML);
					w.Close();
				}
				catch(Exception)
				{
				}
			}
			this.URL = URL;
			this.html = HTML;
			// The root has no parent and an empty tag; each top-level element parsed below becomes
			// one of its SubElements.
			body = new HTMLElement(null,this);
			body.Tag = "";

			forms = new HTMLForms();

			// tags counts open tags by name, and forms_stack holds forms opened but not yet
			// closed; both are passed to every HTMLElement.InternalParse call.
			Hashtable tags = new Hashtable();
			Stack forms_stack = new Stack();
			
			// The lower-cased copy lets tags match regardless of case; it and charsHTML are handed
			// to the parsers together with positions into HTML.
			string HTML_lower = HTML.ToLower();
			char[] charsHTML = HTML.ToCharArray();
			
			int pos = 0;			
			// Each pass consumes one form opening, one form closing or one element, and pos moves
			// on by the length the parser reports.
			while(pos < HTML.Length)
			{
				// Whitespace is skipped only to look ahead for form tags; the element branch still
				// parses from pos, so leading whitespace goes to the element parser.
				int temppos = pos;
				while(temppos < HTML.Length && Char.IsWhiteSpace(charsHTML[temppos]))
				{
					temppos++;
				}
				// A form opens only on "<form" followed by whitespace or '>', so "<formx" falls
				// through to the element parser. The start parse returns how many characters it
				// consumed from temppos. Forms are keyed by name, so a later form with the same
				// name replaces the earlier one in Forms.
				if(temppos < HTML.Length-6 && HTML_lower.Substring(temppos,5) == "<form" && (Char.IsWhiteSpace(charsHTML[temppos+5]) || charsHTML[temppos+5] == '>'))
				{
					HTMLForm hf = new HTMLForm(this);
					pos = temppos + hf.InternalStartParse(HTML,temppos,HTML.Length-temppos,HTML_lower,charsHTML);
					Forms[hf.Name] = hf;
					forms_stack.Push(hf);
				}
				else if(temppos <= HTML.Length-7 && forms_stack.Count > 0 && HTML_lower.Substring(temppos,7) == "</form>")
				{
					// Closes the most recently opened form, so nested forms are closed innermost
					// first; a closing tag with no form open is skipped as an element.
					HTMLForm hf = (HTMLForm)forms_stack.Pop();
					Forms[hf.Name].InternalEndParse(HTML,temppos,HTML_lower,charsHTML);
					pos = temppos + 7;
				}
				else
				{
					HTMLElement element = new HTMLElement(null,this);
					// InternalParse returns the number of characters it consumed from pos, which
					// may include the whitespace skipped above.
					pos += element.InternalParse(HTML,pos,HTML.Length-pos,HTML_lower,charsHTML,null,tags,Forms,forms_stack);
					// Unless the session tolerates unclosed tags, after each top-level element any
					// tag name whose count in tags is still above zero throws, with the whole page
					// in the message.
					if(!session.TolerateNoClosingTags)
					{
						foreach(string str in tags.Keys)
						{
							if((int)tags[str] > 0)
							{
								throw new ApplicationException("Malformed HTML: closing tag " + str + " not encountered: " + HTML);
							}

						}
					}
					body.SubElements.Add(element);
				}
			}

			// Removal of all tags to set innertext of root node with normalized text
			{
				// Remove remaining tags
				StringBuilder text = new StringBuilder();
				pos = 0;
				// Example: "<p>Hi</p>there" yields "Hi", then, since the text so far ends in 'i',
				// a space and "there", giving "Hi there"; entities are left undecoded.
				while(pos < HTML.Length)
				{
					int tagpos = HTML.IndexOf('<',pos,HTML.Length-pos);
					if(tagpos == -1)
					{
						tagpos = HTML.Length;
					}
					if(tagpos > pos)
					{
						// Text between tags
						if(text.Length > 0 && !Char.IsWhiteSpace(text[text.Length-1]))
						{
							text.Append(' ');
						}
						text.Append(HTML,pos,tagpos-pos);
					}
					if(tagpos >= HTML.Length)
					{
						// Reached end of document
						break;
					}
					// The +1 turns a missing '>' into zero, which ends the scan, so text after an
					// unclosed '<' is dropped.
					pos = HTML.IndexOf('>',tagpos,HTML.Length-tagpos)+1;
					if(pos == 0)
					{
						// reached end of document
						break;
					}
				}
				// Set text
				body.SetInnerText(text.ToString().Trim());
			}
		}
		
		
		public string Protocol
		{
			get {return protocol;}
		}
		
		public string Domain
		{
			get {return domain;}
		}
		
		public string Folder
		{
			get {return folder;}
		}
		
		public string Document
		{
			get {return document;}
		}
		
		public string URL
		{
			// For a local path such as "c:/x/a.html" the parts are "", "c:", "/x/" and "a.html",
			// so this reads back as "://c:/x/a.html".
			get {return protocol + "://" + domain + folder + document;}
			set
			{
				// The out arguments are the fields themselves, so one call refills all four parts.
				GetParameters(value,out protocol,out domain,out folder,out document);
			}
		}
		
		public string HTML
		{
			get {return html;}
		}
		
		public HTMLElement Body
		{
			get {return body;}
		}
		
		public WebSession Session
		{
			get {return session;}
		}
		
		public HTMLForms Forms
		{
			get {return forms;}
			set {forms = value;}
		}
		
		/// <summary>
		/// Resolves a link from this page against the page's own address parts.
		/// </summary>
		public string GetAbsoluteURL(string URL)
		{
			return GetAbsoluteURL(URL,protocol,domain,folder,document);
		}
		
		/// <summary>
		/// Named entities are replaced first, then %XX escapes; an entity not listed here, such as
		/// "&amp;hellip;", is left as written.
		/// </summary>
		public static string HTMLDecode(string String)
		{
			String = String.Replace("&quot;","\"");
			String = String.Replace("&lt;","<");
			String = String.Replace("&gt;",">");
			String = String.Replace("&trade;","\u2122");
			String = String.Replace("&nbsp;","\xA0");
			String = String.Replace("&cent;","\xA2");
			String = String.Replace("&pound;","\xA3");
			String = String.Replace("&curren;","\xA4");
			String = String.Replace("&yen;","\xA5");
			String = String.Replace("&brvbar;","\xA6");
			String = String.Replace("&sect;","\xA7");
			String = String.Replace("&copy;","\xA9");
			String = String.Replace("&laquo;","\xAB");
			String = String.Replace("&not;","\xAC");
			String = String.Replace("&reg;","\xAE");
			String = String.Replace("&deg;","\xB0");
			String = String.Replace("&plusmn;","\xB1");
			String = String.Replace("&sup2;","\xB2");
			String = String.Replace("&sup3;","\xB3");
			String = String.Replace("&micro;","\xB5");
			String = String.Replace("&para;","\xB6");
			String = String.Replace("&middot;","\xB7");
			String = String.Replace("&sup1;","\xB9");
			String = String.Replace("&raquo;","\xBB");
			String = String.Replace("&frac14;","\xBC");
			String = String.Replace("&frac12;","\xBD");
			String = String.Replace("&times;","\xD7");
			String = String.Replace("&divide;","\xF7");
			// Last of the entities, so that an escaped entity such as "&amp;lt;" stays "&lt;".
			String = String.Replace("&amp;","&");
			// The loop stops before the last two characters, so a '%' there cannot start a full
			// escape and stays. Each match replaces every copy of that three-character escape at
			// once, and the search resumes after pos, so "%2541" becomes "%41" and the new '%' is
			// not decoded again.
			for(int pos = String.IndexOf('%') ; pos != -1 && pos < String.Length-2 ; pos = String.IndexOf('%',pos+1))
			{
				// The first hex digit is accepted in the range 0-9 or a-f, as the second one is.
				if(Char.IsDigit(String[pos+1]) || (Char.ToLower(String[pos+1]) >= 'a' && Char.ToLower(String[pos+1]) <= 'f'))
				{
					if(Char.IsDigit(String[pos+2]) || (Char.ToLower(String[pos+2]) >= 'a' && Char.ToLower(String[pos+2]) <= 'f'))
					{
						try
						{
							// Example: "%41" parses as hex 41, which is 65, and becomes "A".
							String = String.Replace(String.Substring(pos,3),Convert.ToString(Convert.ToChar(Convert.ToInt32(String.Substring(pos+1,2),16))));
						}
						catch(Exception)
						{
						}
					}
				}
			}

			return String;
		}
		
		/// <summary>
		/// Form-encodes a value: ASCII letters, digits and "-_.*" pass through, a space becomes
		/// '+', and everything else becomes %XX escapes; an empty string returns empty.
		/// </summary>
		public static string HTMLEncode(string String)
		{
			StringBuilder str = new StringBuilder();

			char[] chars = String.ToCharArray();

			if(chars.GetLength(0) == 0)
			{
				return "";
			}

			for(int i=chars.GetLowerBound(0);i<=chars.GetUpperBound(0);i++)
			{
				// Characters beyond ASCII are sent as the %XX bytes of the session's encoding, the
				// one that pages are read with.
				if(chars[i] < 128)
				{
					// ASCII characters not listed below reach the final branch: '/' is 47, so
					// 47/16 = 2 and 47%16 = 15 give "%2F".
					if(Char.IsLetterOrDigit(chars[i]))
					{
						str.Append(chars[i]);
					}
					else if(chars[i] == ' ')
					{
						str.Append("+");
					}
					else if(chars[i] == '-')
					{
						str.Append("-");
					}
					else if(chars[i] == '_')
					{
						str.Append("_");
					}
					else if(chars[i] == '.')
					{
						str.Append(".");
					}
					else if(chars[i] == '*')
					{
						str.Append("*");
					}
					else if(chars[i] == '&' && String.IndexOf(';',i) != -1)
					{
						// The candidate entity runs from the '&' to the first ';' anywhere after
						// it and is compared lower-cased. Example: "a&b;" gives "&b;", which
						// matches nothing, so only "%26" is written and 'b' and ';' are handled on
						// later passes as "b%3B".
						string entity = String.Substring(i,String.IndexOf(';',i)+1-i).ToLower();

						int length = str.Length;

						if(entity.CompareTo("&quot;") == 0)
						{
							str.Append("%22");
						}
						else if(entity.CompareTo("&amp;") == 0)
						{
							str.Append("%26");
						}
						else if(entity.CompareTo("&lt;") == 0)
						{
							str.Append("%3C");
						}
						else if(entity.CompareTo("&gt;") == 0)
						{
							str.Append("%3E");
						}
						else if(entity.CompareTo("&trade;") == 0)
						{
							str.Append("%99");
						}
						else if(entity.CompareTo("&nbsp;") == 0)
						{
							str.Append("%A0");
						}
						else if(entity.CompareTo("&cent;") == 0)
						{
							str.Append("%A2");
						}
						else if(entity.CompareTo("&pound;") == 0)
						{
							str.Append("%A3");
						}
						else if(entity.CompareTo("&curren;") == 0)
						{
							str.Append("%A4");
						}
						else if(entity.CompareTo("&yen;") == 0)
						{
							str.Append("%A5");
						}
						else if(entity.CompareTo("&brvbar;") == 0)
						{
							str.Append("%A6");
						}
						else if(entity.CompareTo("&sect;") == 0)
						{
							str.Append("%A7");
						}
						else if(entity.CompareTo("&copy;") == 0)
						{
							str.Append("%A9");
						}
						else if(entity.CompareTo("&laquo;") == 0)
						{
							str.Append("%AB");
						}
						else if(entity.CompareTo("&not;") == 0)
						{
							str.Append("%AC");
						}
						else if(entity.CompareTo("&reg;") == 0)
						{
							str.Append("%AE");
						}
						else if(entity.CompareTo("&deg;") == 0)
						{
							str.Append("%B0");
						}
						else if(entity.CompareTo("&plusmn;") == 0)
						{
							str.Append("%B1");
						}
						else if(entity.CompareTo("&sup2;") == 0)
						{
							str.Append("%B2");
						}
						else if(entity.CompareTo("&sup3;") == 0)
						{
							str.Append("%B3");
						}
						else if(entity.CompareTo("&micro;") == 0)
						{
							str.Append("%B5");
						}
						else if(entity.CompareTo("&para;") == 0)
						{
							str.Append("%B6");
						}
						else if(entity.CompareTo("&middot;") == 0)
						{
							str.Append("%B7");
						}
						else if(entity.CompareTo("&sup1;") == 0)
						{
							str.Append("%B9");
						}
						else if(entity.CompareTo("&raquo;") == 0)
						{
							str.Append("%BB");
						}
						else if(entity.CompareTo("&frac14;") == 0)
						{
							str.Append("%BC");
						}
						else if(entity.CompareTo("&frac12;") == 0)
						{
							str.Append("%BD");
						}
						else if(entity.CompareTo("&times;") == 0)
						{
							str.Append("%D7");
						}
						else if(entity.CompareTo("&divide;") == 0)
						{
							str.Append("%F7");
						}
						// A longer builder means an entity matched, and the index skips the rest
						// of it.
						if(length != str.Length)
						{
							i+= entity.Length-1;
						}
						else
						{
							str.Append("%26");
						}
					}
					else
					{
						// Encode as %XX format to be safe		
						str.AppendFormat("%{0}{1}",Convert.ToString(chars[i]/16,16).ToUpper(),Convert.ToString(chars[i]%16,16).ToUpper());
					}
				}
				else
				{
					// a surrogate pair is one character
					int count = Char.IsHighSurrogate(chars[i]) && i < chars.GetUpperBound(0) ? 2 : 1;
					// A multi-byte character becomes several escapes from WebSession.Encoding, and
					// the index then skips the low surrogate already encoded; a high surrogate in
					// last place is encoded alone.
					foreach(byte b in WebSession.Encoding.GetBytes(chars,i,count))
					{
						str.AppendFormat("%{0:X2}",b);
					}
					i += count-1;
				}
			}
			return str.ToString();
		}

		private static void GetParameters(string url, out string protocol, out string domain, out string folder, out string document)
		{
			if(url == null)
			{
				throw new ApplicationException("Null URL passed to set_URL");
			}

			// replace backslashes by forward ones
			url = url.Replace("\\","/");
				
			if(url.IndexOf("://") != -1)
			{
				// protocol exists in url
				
				protocol = url.Substring(0,url.IndexOf("://"));
				url = url.Substring(url.IndexOf("://")+3);

				if(url.IndexOf("/") == -1)
				{
					// URL of form http://host.domain
					domain = url;
					folder = "/";
					document = "";
					return;
				}

				// current character must be a forward slash
			
				if(url.IndexOf("/") > 0)
				{
					// A slash right after "://" leaves the domain empty.
					domain = url.Substring(0,url.IndexOf("/"));
				}
				else
				{
					domain = "";
				}

				url = url.Substring(url.IndexOf("/")+1);

				if(url.IndexOf("/") == -1)
				{
					// URL of form http://host.domain/ or http://host.domain/something.html
					if(url.IndexOf(".") == -1) 
					{
						// URL of form http://host.domain/
						if(url.Length > 0)
						{
							folder = "/" + url + "/";
						}
						else
						{
							folder = "/";
						}
						document = "";
						return;
					}
					// URL of form http://host.domain/something.html
					folder = "/";
					document = url;
					return;
				}
				if(url.EndsWith("/"))
				{
					// URL of form http://host.domain/path/
					folder = "/" + url;
					document = "";
					return;
				}
				if(url.LastIndexOf(".") > url.LastIndexOf("/"))
				{
					// URL of form http://host.domain/path/file.html
					folder = "/" + url.Substring(0,url.LastIndexOf("/")+1);
					document = url.Substring(url.LastIndexOf("/")+1);
					return;
				}
				// URL of form http://host.domain/path (assume without trailing slash that it is a folder)
				folder = "/" + url + "/";
				document = "";
				return;
			}
			else if(url.IndexOf(":/") != -1)
			{
				// Local path
				protocol = "";

				if(url.IndexOf(":/") > 0)
				{
					// The domain keeps its colon, so "c:/x" gives domain "c:".
					domain = url.Substring(0,url.IndexOf(":/")+1);
				}
				else
				{
					domain = "";
				}
				url = url.Substring(url.IndexOf(":/")+2);

				if(url.IndexOf("/") == -1)
				{
					if(url.IndexOf(".") == -1)
					{
						// URL of form c:/something
						folder = "/" + url + "/";
						document = "";
						return;
					}
					// URL of form c:/something.html
					folder = "/";
					document = url;
					return;
				}
				if(url.EndsWith("/"))
				{
					// URL of form c:/path/
					folder = "/" + url;
					document = "";
					return;
				}
				if(url.LastIndexOf(".") > url.LastIndexOf("/"))
				{
					// URL of form c:/path/file.html
					folder = "/" + url.Substring(0,url.LastIndexOf("/")+1);
					document = url.Substring(url.LastIndexOf("/")+1);
					return;
				}
				// URL of form c:/path (assume without trailing slash that it is a folder)
				folder = "/" + url + "/";
				document = "";
				return;
			}
			else
			{
				// An address with neither "://" nor ":/", such as "page.html", ends up here.
				throw new ApplicationException("Malformed URL passed to set_URL: "+url);
			}
		}

		/// <summary>
		/// Splits BaseURL first, so a base address GetParameters rejects throws before URL is
		/// looked at.
		/// </summary>
		public static string GetAbsoluteURL(string BaseURL, string URL)
		{
			string protocol,domain,folder,document;
			GetParameters(BaseURL,out protocol,out domain,out folder,out document);
			return GetAbsoluteURL(URL,protocol,domain,folder,document);
		}

		private static string GetAbsoluteURL(string URL, string protocol, string domain, string folder, string document)
		{			
			URL = URL.Trim();
			// Only these four prefixes, matched regardless of case, count as absolute; any other
			// text, whatever scheme it names, is resolved against the base.
			if(URL.ToLower().StartsWith("http://") || URL.ToLower().StartsWith("https://") || 
				URL.ToLower().StartsWith("http2://") || URL.ToLower().StartsWith("https2://")) 
			// Absolute URLs are returned unchanged
			{
				return URL;
			}

			// replace backslashes by forward ones
			URL = URL.Replace("\\","/");

			// Remove dots
			while (URL.IndexOf("/./") != -1)
			{
				URL = URL.Replace("/./","/");
			}
			// Only one leading "./" is removed. A link starting with "../" still resolves, because
			// folder always ends with '/' and the join forms "/../" for the loop below.
			if(URL.StartsWith("./"))
			{
				URL = URL.Substring(2);
			}

			string s;
			if(URL.StartsWith("/")) // Relative URL url starting at domain root
			{
				s = protocol + "://" + domain + URL;
			}
			else
			{
				s =  protocol + "://" + domain + folder + URL;
			}

			// Remove overdots
			while(s.IndexOf("/../") != -1)
			{
				int pos1, pos2;
				pos1 = s.IndexOf("/../");
				pos2 = s.LastIndexOf("/",pos1-1);
				// Above the root there is no segment to remove, and only the ".." goes.
				if(pos2 <= s.IndexOf("://")+2)
				{
					pos2 = pos1;
				}
				pos1 += 3;
				s = s.Substring(0,pos2) + s.Substring(pos1);
			}

			return s;
		}
	}

	/// <summary>
	/// Holds WebCookie values under string names in the table DictionaryBase provides, and the
	/// class is marked serializable.
	/// </summary>
	[Serializable()]
	public class WebCookies: DictionaryBase, ICloneable
	{
		public WebCookies()
		{
		}

		public object SyncRoot
		{ 
			get
			{
				return Dictionary.SyncRoot;
			}
		}

		public bool IsSynchronized
		{ 
			get
			{ 
				return Dictionary.IsSynchronized;
			}
		}
	
		public WebCookie this[string CookieName]
		{
			get
			{
				// A missing name returns null rather than throwing.
				if(Dictionary.Contains(CookieName))
				{
					return (WebCookie)Dictionary[CookieName]; 
				}
				return null;
			}
			// Replaces an existing cookie or adds a new one, so unlike Add it never fails on a
			// name already present.
			set
			{
				if(Dictionary.Contains(CookieName))
				{
					Dictionary[CookieName] = value;
				}
				else
				{
					Add(CookieName,value); 
				}
			}
		}

		public ICollection Keys
		{ 
			get
			{ 
				return ( Dictionary.Keys ); 
			}
		}

		public ICollection Values
		{ 
			get
			{ 
				return ( Dictionary.Values ); 
			}
		}

		/// <summary>
		/// Goes straight to the dictionary, which throws ArgumentException when the name is already
		/// present.
		/// </summary>
		public void Add(string CookieName, WebCookie value)
		{
			Dictionary.Add(CookieName,value);
		}

		public bool Contains(string CookieName)
		{
			return( Dictionary.Contains(CookieName) ); 
		}

		public void Remove(string CookieName)
		{
			Dictionary.Remove(CookieName); 
		}

		protected override void OnInsert(Object CookieName, Object value)
		{
			if(CookieName is string)
			{
				if(value is WebCookie)
				{
					return;
				}
				throw new ArgumentException("value must be of type WebCookie.", "value");
			}
			throw new ArgumentException("CookieName must be of type string.", "CookieName"); 
		}


		protected override void OnRemove(Object CookieName, Object value)
		{
			if(CookieName is string)
			{
				return;
			}
			throw new ArgumentException("CookieName must be of type string.","CookieName"); 
		}
		
		protected override void OnSet(Object CookieName, Object oldValue, Object newValue)
		{
			if(CookieName is string)
			{
				if(newValue is WebCookie)
				{
					return;
				}
				throw new ArgumentException("newValue must be of type WebCookie.","newValue"); 
			}
			throw new ArgumentException("CookieName must be of type string.","CookieName"); 
		}		

		/// <summary>
		/// DictionaryBase calls this before changes, so the type checks apply even to callers going
		/// through IDictionary.
		/// </summary>
		protected override void OnValidate(Object CookieName, Object value)
		{
			if(CookieName is string)
			{
				if(value is WebCookie)
				{
					return;
				}
				throw new ArgumentException("value must be of type WebCookie.", "value");
			}
			throw new ArgumentException("CookieName must be of type string.", "CookieName"); 
		}

		/// <summary>
		/// Fills the new collection through the indexer, so the names are new entries but each
		/// value is the same WebCookie object as in the original.
		/// </summary>
		public object Clone()
		{
			WebCookies nc = new WebCookies();
			foreach (string cookie in Keys)
			{
				nc[cookie] = this[cookie];
			}
			return nc;
		}
	}
}
