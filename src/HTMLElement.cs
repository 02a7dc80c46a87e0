using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WebLibrary
{
	/// <summary>
	/// An element of a parsed page: a tag with its properties and sub-elements, or a piece of text (Tag "").
	/// </summary>
	public class HTMLElement
	{
		/// <summary>
		/// Tags that take no closing tag.
		/// </summary>
		private static string[] emptytags = {"area","base","br","col","embed","hr","img","input","link","meta","param","source","track","wbr"};

		private string tag = "";
		private string innertext = "";
		private HTMLElementProperties properties = new HTMLElementProperties();
		private HTMLElements subelements = new HTMLElements();
		private HTMLElement parent;
		private WebDocument document;

		public HTMLElement(HTMLElement Parent, WebDocument Document)
		{
			parent = Parent;
			document = Document;
		}

		/// <summary>
		/// Tag name, kept lowercase; "" for a piece of text.
		/// </summary>
		public string Tag
		{
			get {return tag;}
			set {tag = value.ToLower();}
		}

		/// <summary>
		/// Properties of the element, by lowercase name.
		/// </summary>
		public HTMLElementProperties Properties
		{
			get {return properties;}
		}

		/// <summary>
		/// Direct sub-elements of the element.
		/// </summary>
		public HTMLElements SubElements
		{
			get {return subelements;}
		}

		/// <summary>
		/// All sub-elements of the element at every depth, without the element itself.
		/// </summary>
		public HTMLElements AllElements
		{
			get
			{
				HTMLElements elems = new HTMLElements();
				foreach(HTMLElement element in subelements)
				{
					elems.Add(element);
					elems.AddRange(element.AllElements);
				}
				return elems;
			}
		}

		/// <summary>
		/// The text between the element's tags, without the tags inside it.
		/// </summary>
		public string InnerText
		{
			get {return innertext;}
		}

		public void SetInnerText(string Text)
		{
			innertext = Text;
		}

		/// <summary>
		/// Returns the sub-elements at every depth that match all of the supplied parameters; a null parameter is not used.
		/// </summary>
		public HTMLElements AllGetElements(string Tag, string Name, string ID)
		{
			HTMLElements elems = new HTMLElements();
			foreach(HTMLElement element in AllElements)
			{
				if(Tag == null || element.Tag.CompareTo(Tag.ToLower()) == 0)
				{
					if(Name == null || element.Properties["name"].ToLower().CompareTo(Name.ToLower()) == 0)
					{
						if(ID == null || element.Properties["id"].ToLower().CompareTo(ID.ToLower()) == 0)
						{
							elems.Add(element);
						}
					}
				}
			}
			return elems;
		}

		/// <summary>
		/// Parses one element from pos: a piece of text, or a tag with what lies up to its closing tag.
		/// Leading whitespace belongs to the element. Returns how many characters were consumed, at least one.
		/// ParentForm is the innermost form open when the parent element opened, null at the top level;
		/// tags counts each opened tag whose closing tag has not come yet.
		/// </summary>
		internal int InternalParse(string HTML, int pos, int len, string HTMLlower, char[] HTMLchars, HTMLForm ParentForm, Hashtable tags, HTMLForms forms, Stack forms_stack)
		{
			int startpos = pos;
			int endpos = pos + len;
			while(pos < endpos && Char.IsWhiteSpace(HTMLchars[pos]))
			{
				pos++;
			}
			if(pos >= endpos)
			{
				return endpos - startpos;
			}

			// an element that opens directly inside the innermost open form belongs to that form
			HTMLForm form = forms_stack.Count > 0 ? (HTMLForm)forms_stack.Peek() : null;
			if(form != null && form != ParentForm)
			{
				form.SubElements.Add(this);
			}

			if(HTMLchars[pos] != '<' || pos + 1 >= endpos || !(Char.IsLetter(HTMLchars[pos+1]) || HTMLchars[pos+1] == '!' || HTMLchars[pos+1] == '/'))
			{
				// Text up to the next tag
				int next = HTML.IndexOf('<',pos+1,endpos-pos-1);
				if(next == -1)
				{
					next = endpos;
				}
				innertext = HTML.Substring(pos,next-pos);
				return next - startpos;
			}
			if(pos + 4 <= endpos && String.CompareOrdinal(HTML,pos,"<!--",0,4) == 0)
			{
				// Comment
				tag = "!--";
				int end = HTML.IndexOf("-->",pos+4,endpos-pos-4);
				if(end == -1)
				{
					end = endpos - 3;
				}
				innertext = HTML.Substring(pos+4,Math.Max(end-pos-4,0));
				return end + 3 - startpos;
			}

			// Find the end of the tag; a '>' inside double quotes does not end it
			bool InQuotes = false;
			int counter;
			for(counter = pos; counter < endpos; counter++)
			{
				if(HTMLchars[counter] == '\"')
				{
					if(!document.Session.TolerateExtraClosingQuotes || InQuotes || counter == pos || HTMLchars[counter-1] != '\"')
					{
						InQuotes = !InQuotes;
					}
				}
				if(HTMLchars[counter] == '>' && (document.Session.TolerateNoClosingQuotes || !InQuotes))
				{
					break;
				}
			}
			if(counter >= endpos)
			{
				throw new ApplicationException("Malformed HTML, error E1. See position " + pos.ToString() + ": " + HTML);
			}
			int nameend = pos + 1;
			while(nameend < counter && !Char.IsWhiteSpace(HTMLchars[nameend]) && HTMLchars[nameend] != '/')
			{
				nameend++;
			}
			if(HTMLchars[pos+1] == '/')
			{
				// A closing tag that closes nothing is skipped
				return counter + 1 - startpos;
			}
			tag = HTMLlower.Substring(pos+1,nameend-pos-1);
			bool selfclosing = HTMLchars[counter-1] == '/';
			pos = counter + 1;
			if(tag.StartsWith("!"))
			{
				// <!DOCTYPE ...> and the like
				return pos - startpos;
			}
			ParseProperties(HTML,nameend,selfclosing ? counter-1 : counter,HTMLlower,HTMLchars);
			if(selfclosing || Array.IndexOf(emptytags,tag) != -1)
			{
				return pos - startpos;
			}

			tags[tag] = (tags[tag] == null ? 0 : (int)tags[tag]) + 1;
			if(tag == "script" || tag == "style")
			{
				// The body is text up to the closing tag
				int close = HTMLlower.IndexOf("</" + tag,pos,endpos-pos);
				if(close == -1)
				{
					innertext = HTML.Substring(pos,endpos-pos);
					return endpos - startpos;
				}
				tags[tag] = (int)tags[tag] - 1;
				innertext = HTML.Substring(pos,close-pos);
				close = HTML.IndexOf('>',close,endpos-close);
				return (close == -1 ? endpos : close + 1) - startpos;
			}
			int contentstart = pos;
			int contentend = -1;
			while(contentend == -1 && pos < endpos)
			{
				int temppos = pos;
				while(temppos < endpos && Char.IsWhiteSpace(HTMLchars[temppos]))
				{
					temppos++;
				}
				if(temppos >= endpos)
				{
					pos = endpos;
				}
				else if(temppos <= endpos-6 && HTMLlower.Substring(temppos,5) == "<form" && (Char.IsWhiteSpace(HTMLchars[temppos+5]) || HTMLchars[temppos+5] == '>'))
				{
					HTMLForm hf = new HTMLForm(document);
					pos = temppos + hf.InternalStartParse(HTML,temppos,endpos-temppos,HTMLlower,HTMLchars);
					forms[hf.Name] = hf;
					forms_stack.Push(hf);
				}
				else if(temppos <= endpos-7 && forms_stack.Count > 0 && HTMLlower.Substring(temppos,7) == "</form>")
				{
					HTMLForm hf = (HTMLForm)forms_stack.Pop();
					hf.InternalEndParse(HTML,temppos,HTMLlower,HTMLchars);
					pos = temppos + 7;
				}
				else if(temppos + 1 < endpos && HTMLchars[temppos] == '<' && HTMLchars[temppos+1] == '/')
				{
					int close = HTML.IndexOf('>',temppos,endpos-temppos);
					if(close == -1)
					{
						pos = endpos;
						continue;
					}
					string name = HTMLlower.Substring(temppos+2,close-temppos-2).Trim();
					if(name == tag)
					{
						// Own closing tag
						tags[tag] = (int)tags[tag] - 1;
						contentend = temppos;
						pos = close + 1;
					}
					else if(IsOpen(name))
					{
						// The closing tag of an open ancestor ends this element and is left for that ancestor
						contentend = temppos;
						pos = temppos;
					}
					else
					{
						// A closing tag that closes nothing is skipped
						pos = close + 1;
					}
				}
				else
				{
					HTMLElement element = new HTMLElement(this,document);
					pos += element.InternalParse(HTML,pos,endpos-pos,HTMLlower,HTMLchars,form,tags,forms,forms_stack);
					subelements.Add(element);
				}
			}
			if(contentend == -1)
			{
				contentend = pos;
			}
			innertext = Regex.Replace(HTML.Substring(contentstart,contentend-contentstart),"<[^>]*>","");
			if(tag == "textarea" && !properties.Contains("value"))
			{
				properties["value"] = innertext;
			}
			return pos - startpos;
		}

		/// <summary>
		/// Tells whether an ancestor of this element has the tag.
		/// </summary>
		private bool IsOpen(string Tag)
		{
			for(HTMLElement element = parent; element != null; element = element.parent)
			{
				if(element.tag == Tag)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the properties of a tag from pos up to end: double-quoted, single-quoted, unquoted and valueless values,
		/// by the same rules as the form's start tag.
		/// </summary>
		private void ParseProperties(string HTML, int pos, int end, string HTMLlower, char[] HTMLchars)
		{
			while(pos < end)
			{
				while(pos < end && Char.IsWhiteSpace(HTMLchars[pos]))
				{
					pos++;
				}
				int namestart = pos;
				while(pos < end && !Char.IsWhiteSpace(HTMLchars[pos]) && HTMLchars[pos] != '=')
				{
					pos++;
				}
				string name = HTMLlower.Substring(namestart,pos-namestart);
				while(pos < end && Char.IsWhiteSpace(HTMLchars[pos]))
				{
					pos++;
				}
				if(pos >= end || HTMLchars[pos] != '=')
				{
					// Valueless property
					if(name.Length > 0)
					{
						properties[name] = "";
					}
					continue;
				}
				if(name.Length == 0)
				{
					throw new ApplicationException("Malformed HTML, error E2. See position " + pos.ToString() + ": " + HTML);
				}
				pos++;
				while(pos < end && Char.IsWhiteSpace(HTMLchars[pos]))
				{
					pos++;
				}
				int valueend;
				if(pos < end && (HTMLchars[pos] == '\"' || HTMLchars[pos] == '\''))
				{
					char quote = HTMLchars[pos];
					pos++;
					valueend = HTML.IndexOf(quote,pos,end-pos);
					if(valueend == -1)
					{
						if(!document.Session.TolerateNoClosingQuotes)
						{
							throw new ApplicationException("Malformed HTML, error E3. See position " + pos.ToString() + ": " + HTML);
						}
						valueend = WhiteSpace(HTMLchars,pos,end);
					}
					properties[name] = HTML.Substring(pos,valueend-pos).Trim();
					pos = valueend + 1;
					while(document.Session.TolerateExtraClosingQuotes && pos < end && HTMLchars[pos] == quote)
					{
						pos++;
					}
				}
				else
				{
					valueend = WhiteSpace(HTMLchars,pos,end);
					properties[name] = HTML.Substring(pos,valueend-pos);
					pos = valueend + 1;
				}
			}
		}

		/// <summary>
		/// Returns the index of the first whitespace from pos, or end if there is none before it.
		/// </summary>
		private static int WhiteSpace(char[] HTMLchars, int pos, int end)
		{
			while(pos < end && !Char.IsWhiteSpace(HTMLchars[pos]))
			{
				pos++;
			}
			return pos;
		}
	}

	/// <summary>
	/// A list of HTML elements.
	/// </summary>
	public class HTMLElements : List<HTMLElement>
	{
	}

	/// <summary>
	/// Property values of an element by lowercase name; a missing property reads as "".
	/// </summary>
	public class HTMLElementProperties
	{
		private Dictionary<string,string> values = new Dictionary<string,string>();

		public string this[string Name]
		{
			get
			{
				string value;
				if(values.TryGetValue(Name.ToLower(),out value))
				{
					return value;
				}
				return "";
			}
			set
			{
				values[Name.ToLower()] = value;
			}
		}

		public bool Contains(string Name)
		{
			return values.ContainsKey(Name.ToLower());
		}
	}

	/// <summary>
	/// The forms of a page by name. Reading a missing name returns null; setting adds the form or replaces the one of that name.
	/// </summary>
	public class HTMLForms : Dictionary<string,HTMLForm>
	{
		public new HTMLForm this[string FormName]
		{
			get
			{
				HTMLForm form;
				TryGetValue(FormName,out form);
				return form;
			}
			set
			{
				base[FormName] = value;
			}
		}
	}
}
