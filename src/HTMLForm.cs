using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;

namespace WebLibrary {
    /// <summary>
    /// Class for a HTML <form> element
    /// </summary>
    public class HTMLForm {
        /// <summary>
        /// Stores the innerHTML value of the form or an empty string if not fetched or available
        /// </summary>
        protected string innerHTML;
        /// <summary>
        /// Stores the outerHTML value of the form or an empty string if not fetched or available
        /// </summary>
        protected string outerHTML;
        /// <summary>
        /// Stores the innerText value of the form or an empty string if not fetched or available
        /// Excludes all HTML tags and decodes HTML Entities
        /// </summary>
        protected string innertext;
        private HTMLElementProperties properties;
        private HTMLElements subelements;
        private HTMLElements allelements;
        private Dictionary<string, string> uploadedfilenames = new Dictionary<string, string>();
        private Dictionary<string, byte[]> uploadedfiles = new Dictionary<string, byte[]>();
        private WebDocument document;
        internal bool Active = false;
        internal int StartPos;
        internal int EndFirstPos;
        internal int EndPos;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Document">The parent webdocument</param>
        public HTMLForm(WebDocument Document) {
            properties = new HTMLElementProperties();
            subelements = new HTMLElements();
            allelements = new HTMLElements();
            innerHTML = "";
            outerHTML = "";
            innertext = "";
            document = Document;
            // Method defaults to GET, which matches a form without a method attribute; parsing may
            // overwrite it later.
            Method = "GET";
            try {
                // Defaults Action to the document path so a form without an action attribute
                // submits to its own page; an invalid document URL leaves Action empty.
                System.Uri u = new Uri(Document.URL);
                Action = u.AbsolutePath;
            } catch (Exception) {
            }
        }

        /// <summary>
        /// innerHTML value of the form or an empty string if not fetched or available
        /// </summary>
        public string InnerHTML {
            get { return innerHTML; }
        }

        /// <summary>
        /// outerHTML value of the form or an empty string if not fetched or available
        /// </summary>
        public string OuterHTML {
            get { return outerHTML; }
        }

        /// <summary>
        /// innerText value of the form or an empty string if not fetched or available
        /// Excludes all HTML tags and decodes HTML Entities
        /// </summary>
        public string InnerText {
            get { return innertext; }
        }

        /// <summary>
        /// Properties of the <form> element.<br />
        /// HTML element properties are stored here.
        /// </summary>
        public HTMLElementProperties Properties {
            get {
                return properties;
            }
        }

        /// <summary>
        /// Sub-elements of the <form> element.<br />
        /// Only direct sub-elements. To examine all deeper sub-elements, use the <see cref="WebLibrary.HTMLForm.AllElements"/> property.
        /// </summary>
        public HTMLElements SubElements {
            get {
                return subelements;
            }
        }

        /// <summary>
        /// The HTML WebDocument instance this element is a part of
        /// </summary>
        public WebDocument Document {
            get {
                return document;
            }
            set {
                document = value;
            }
        }

        /// <summary>
        /// All HTML sub-elements of this form (and their parents).
        /// </summary>
        public HTMLElements AllElements {
            // Built lazily and cached; an empty cache is rebuilt on each access, so a form with no
            // sub-elements rescans every time.
            get {
                if (allelements == null || allelements.Count == 0) {
                    allelements = new HTMLElements();
                    foreach (HTMLElement element in subelements) {
                        allelements.Add(element);
                        HTMLElements elems = element.AllElements;
                        foreach (HTMLElement x in elems) {
                            allelements.Add(x);
                        }
                    }
                }
                return allelements;
            }
        }

        /// <summary>
        /// Name of the HTML form. Shortcut to the Name element in the Properties object. If not set, returns string.Empty.
        /// </summary>
        public string Name {
            get {
                return Properties["name"];
            }
            set {
                Properties["name"] = value;
            }
        }

        /// <summary>
        /// Action of the HTML form (where the data is to be posted). Shortcut to the action element in the Properties object. If not set, returns string.Empty.
        /// </summary>
        public string Action {
            get {
                return Properties["action"];
            }
            set {
                Properties["action"] = value;
            }
        }

        /// <summary>
        /// Submit method of the HTML form. Shortcut to the Method element in the Properties object. If not set, returns string.Empty.
        /// </summary>
        public string Method {
            get {
                return Properties["method"];
            }
            set {
                Properties["method"] = value;
            }
        }

        /// <summary>
        /// Returns a specific sub-element based on the Tag name, the element's name and/or ID. Only elements that match all of the supplied parameters are searched for.<br />
        /// If a Tag name is supplied, only elements of that type will be searched through. If not, all sub-elements will be searched through.<br />
        /// If no sub-element has a matching name/ID, null is returned.
        /// </summary>
        /// <param name="Tag">Tag name to search for, for instance 'input'. Can be null to not use.</param>
        /// <param name="Name">Name of sub-element to return (same as 'name' property of HTML). Use an empty string for unnamed elements, or null if name for searching should be ignored.</param>
        /// <param name="ID">ID of sub-element to return (same as 'id' property of HTML). Use an empty string for elements with no ID set, or null if ID for searching should be ignored.</param>
        /// <param name="Index">Index of the match. Use this if you need to differ between more than one element that could be returned.</param>
        public HTMLElement GetElement(string Tag, string Name, string ID, int Index) {
            int counter = 0;
            foreach (HTMLElement element in subelements) {
                // Tag is lowercased here but element tags are compared as stored, so matching
                // assumes element tags are kept lowercase; name and ID compare case-insensitively.
                if (Tag == null || element.Tag.CompareTo(Tag.ToLower()) == 0) {
                    if (Name == null || element.Properties["name"].ToLower().CompareTo(Name.ToLower()) == 0) {
                        if (ID == null || element.Properties["id"].ToLower().CompareTo(ID.ToLower()) == 0) {
                            // Index is zero-based among matches; a negative or too large index
                            // gives null.
                            if (counter == Index) {
                                return element;
                            } else {
                                counter++;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a collection of sub-elements based on the Tag name, the element's name and/or ID. Only elements that match all of the supplied parameters are searched for.<br />
        /// If a Tag name is supplied, only elements of that type will be searched through. If not, all sub-elements will be searched through.<br />
        /// If no sub-element has a matching name/ID, an empty collection is returned.
        /// </summary>
        /// <param name="Tag">Tag name to search for, for instance 'input'. Can be null to not use.</param>
        /// <param name="Name">Name of sub-element to return (same as 'name' property of HTML). Use an empty string for unnamed elements, or null if name for searching should be ignored.</param>
        /// <param name="ID">ID of sub-element to return (same as 'id' property of HTML). Use an empty string for elements with no ID set, or null if ID for searching should be ignored.</param>
        public HTMLElements GetElements(string Tag, string Name, string ID) {
            HTMLElements elems = new HTMLElements();
            foreach (HTMLElement element in subelements) {
                if (Tag == null || element.Tag.CompareTo(Tag.ToLower()) == 0) {
                    if (Name == null || element.Properties["name"].ToLower().CompareTo(Name.ToLower()) == 0) {
                        if (ID == null || element.Properties["id"].ToLower().CompareTo(ID.ToLower()) == 0) {
                            elems.Add(element);
                        }
                    }
                }
            }
            return elems;
        }


        /// <summary>
        /// Returns a specific sub-element based on the Tag name, the element's name and/or ID. Only elements that match all of the supplied parameters are searched for.<br />
        /// If a Tag name is supplied, only elements of that type will be searched through. If not, all sub-elements will be searched through.<br />
        /// If no sub-element has a matching name/ID, null is returned.<br />
        /// All sub-elements in all possible levels are searched. In order to only search direct sub-elements, use the GetElement method.
        /// </summary>
        /// <param name="Tag">Tag name to search for, for instance 'input'. Can be null to not use.</param>
        /// <param name="Name">Name of sub-element to return (same as 'name' property of HTML). Use an empty string for unnamed elements, or null if name for searching should be ignored.</param>
        /// <param name="ID">ID of sub-element to return (same as 'id' property of HTML). Use an empty string for elements with no ID set, or null if ID for searching should be ignored.</param>
        /// <param name="Index">Index of the match. Use this if you need to differ between more than one element that could be returned.</param>
        public HTMLElement AllGetElement(string Tag, string Name, string ID, int Index) {
            // The list is already filtered, so the same checks repeated below let every element
            // through and only the Index counting matters.
            HTMLElements elems = AllGetElements(Tag, Name, ID);
            int counter = 0;
            foreach (HTMLElement element in elems) {
                if (Tag == null || element.Tag.CompareTo(Tag.ToLower()) == 0) {
                    if (Name == null || element.Properties["name"].ToLower().CompareTo(Name.ToLower()) == 0) {
                        if (ID == null || element.Properties["id"].ToLower().CompareTo(ID.ToLower()) == 0) {
                            if (counter == Index) {
                                return element;
                            } else {
                                counter++;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a collection of sub-elements based on the Tag name, the element's name and/or ID. Only elements that match all of the supplied parameters are searched for.<br />
        /// If a Tag name is supplied, only elements of that type will be searched through. If not, all sub-elements will be searched through.<br />
        /// If no sub-element has a matching name/ID, an empty collection is returned.<br />
        /// All sub-elements in all possible levels are searched. In order to only search direct sub-elements, use the GetElements method.
        /// </summary>
        /// <param name="Tag">Tag name to search for, for instance 'input'. Can be null to not use.</param>
        /// <param name="Name">Name of sub-element to return (same as 'name' property of HTML). Use an empty string for unnamed elements, or null if name for searching should be ignored.</param>
        /// <param name="ID">ID of sub-element to return (same as 'id' property of HTML). Use an empty string for elements with no ID set, or null if ID for searching should be ignored.</param>
        public HTMLElements AllGetElements(string Tag, string Name, string ID) {
            HTMLElements elems = new HTMLElements();
            foreach (HTMLElement element in AllElements) {
                if (Tag == null || element.Tag.CompareTo(Tag.ToLower()) == 0) {
                    if (Name == null || element.Properties["name"].ToLower().CompareTo(Name.ToLower()) == 0) {
                        if (ID == null || element.Properties["id"].ToLower().CompareTo(ID.ToLower()) == 0) {
                            elems.Add(element);
                        }
                    }
                }
            }
            return elems;
        }

        /// <summary>
        /// Rescans the the HTML elements inside the form for changes (access the AllElements property after this to get updated values).<br />
        /// This does not refetch the source, but only parses the sub-elements. If the document has been modified with scripting, this function can be used to update the allelements array.
        /// </summary>
        public void RescanAllElements() {
            HTMLElements elems = new HTMLElements();
            foreach (HTMLElement element in subelements) {
                elems.Add(element);
                HTMLElements elems2 = element.AllElements;
                foreach (HTMLElement x in elems2) {
                    elems.Add(x);
                }
            }
            allelements = elems;
        }

        /// <summary>
        /// Takes all form inputs and returns the Names and Values to be sent on form submission.
        /// </summary>
        /// <param name="SubmitName">Name of the submit button that was pressed in the form (required if several was available)</param>
        /// <param name="SubmitValue">Value the submit button to use, only used if the SubmitName was specified</param>
        /// <param name="Names">A list to put the Names in that is to be posted on form submission</param>
        /// <param name="Values">A list to put the Values in that is to be posted on form submission</param>
        public void GetFormParameters(string SubmitName, string SubmitValue, List<string> Names, List<string> Values) {
            HTMLElements elems = AllElements;
            HTMLElements submits = new HTMLElements();
            // Submit and image buttons are gathered first so only one of them is added after the
            // ordinary fields, in the manner of a single button press.
            foreach (HTMLElement element in elems) {
                if (element.Tag.ToLower().CompareTo("input") == 0) {
                    if ((element.Properties["type"].ToLower().CompareTo("submit") == 0) || (element.Properties["type"].ToLower().CompareTo("image") == 0)) {
                        submits.Add(element);
                    }
                }
            }
            foreach (HTMLElement element in elems) {
                // Radio, checkbox and button inputs are included only when they carry a "checked"
                // attribute; every other input type, textarea and select are always included.
                if ((element.Tag.ToLower().CompareTo("input") == 0 &&
                    (element.Properties["type"].ToLower().CompareTo("radio") != 0 &&
                    element.Properties["type"].ToLower().CompareTo("checkbox") != 0 &&
                    element.Properties["type"].ToLower().CompareTo("button") != 0 ||
                    element.Properties.Contains("checked"))) ||
                    element.Tag.ToLower().CompareTo("textarea") == 0 ||
                    element.Tag.ToLower().CompareTo("select") == 0) {
                    if (element.Properties["name"].Length > 0) {
                        if ((element.Properties["type"].ToLower().CompareTo("submit") != 0) && (element.Properties["type"].ToLower().CompareTo("image") != 0)) {
                            string n = element.Properties["name"];
                            string v;
                            if (n.Length > 0) {
                                if (element.Properties["type"].ToLower().CompareTo("checkbox") == 0) {
                                    // The checkbox branch only sees checked boxes, which send
                                    // their own value attribute, or "on" when they have none.
                                    v = element.Properties.Contains("checked") ? (element.Properties.Contains("value") ? element.Properties["value"] : "on") : "off";
                                } else if (element.Tag.ToLower().CompareTo("select") == 0) {
                                    // A select sends the first option marked selected; with none
                                    // marked it falls back to the select's own value attribute,
                                    // not the first option.
                                    v = element.Properties["value"];
                                    foreach (HTMLElement option in element.AllGetElements("option", null, null)) {
                                        if (option.Properties.Contains("selected")) {
                                            v = option.Properties["value"];
                                            break;
                                        }
                                    }
                                } else {
                                    v = element.Properties["value"];
                                }
                                Names.Add(n);
                                Values.Add(v);
                            }
                        }
                    }
                }
            }
            foreach (HTMLElement element in submits) {
                // An image button sends name.x and name.y taken from its x and y properties
                // instead of a name=value pair.
                if (SubmitName != null && element.Properties["type"].ToLower().CompareTo("image") == 0 && string.Compare(element.Properties["name"], SubmitName, true) == 0) {
                    Names.Add(element.Properties["name"] + ".x");
                    Values.Add(element.Properties["x"]);
                    Names.Add(element.Properties["name"] + ".y");
                    Values.Add(element.Properties["y"]);
                    break;
                } else if (SubmitName == null || string.Compare(element.Properties["name"], SubmitName, true) == 0) {
                    // SubmitValue narrows the match among buttons sharing a name, compared
                    // case-insensitively.
                    if (SubmitValue == null || string.Compare(element.Properties["value"], SubmitValue, true) == 0) {
                        if (element.Properties["name"].Length > 0 && element.Properties["type"].ToLower().CompareTo("image") != 0) {
                            Names.Add(element.Properties["name"]);
                            Values.Add(element.Properties["value"]);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes all form inputs and returns an URL-Encoded version of Names and Values to be sent on form submission.<br />
        /// This function builds a query string starting with the Action attribute (no leading '?' if there is one already). Name and Value pairs are separated with either a '=' or a '&' symbol.<br />
        /// If the submit button was not specified or not known, no submit button will be present in the post data string.
        /// </summary>
        /// <param name="SubmitName">Name of the submit button that was pressed in the form (required if several was available)</param>
        /// <param name="SubmitValue">Value the submit button to use, only used if the SubmitName was specified</param>
        public string GetUrlEncodedParameters(string SubmitName, string SubmitValue) {
            List<string> Names = new List<string>();
            List<string> Values = new List<string>();
            System.Text.StringBuilder sb = new StringBuilder();
            GetFormParameters(SubmitName, SubmitValue, Names, Values);
            // Pairs are joined with '&'; the '?' check never applies here because this string
            // never contains a '?' of its own.
            for (int i = 0; i < Names.Count && i < Values.Count; i++) {
                if (sb.Length > 0 && !sb.ToString().EndsWith("?")) {
                    sb.Append("&");
                }
                // Names and values are escaped with WebDocument.HTMLEncode before joining.
                sb.Append(WebDocument.HTMLEncode(Names[i]));
                sb.Append("=");
                sb.Append(WebDocument.HTMLEncode(Values[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes all form inputs and returns an URL-Encoded query string to be sent on form submission.<br />
        /// This function builds a query string starting with the Action attribute (no leading '?' if there is one already). Name and Value pairs are separated with either a '=' or a '&' symbol.<br />
        /// If the submit button was not specified or not known, no submit button will be present in the post data string.
        /// </summary>
        /// <param name="SubmitName">Name of the submit button that was pressed in the form (required if several was available)</param>
        /// <param name="SubmitValue">Value the submit button to use, only used if the SubmitName was specified</param>
        public string GetFormQuery(string SubmitName, string SubmitValue) {
            // Appends with '?' unless Action already has a query string, in which case the
            // parameters follow an '&'.
            if (Action.IndexOf("?") == -1) {
                return Document.GetAbsoluteURL(Action) + "?" + GetUrlEncodedParameters(SubmitName, SubmitValue);
            } else {
                return Document.GetAbsoluteURL(Action) + "&" + GetUrlEncodedParameters(SubmitName, SubmitValue);
            }
        }

        /// <summary>
        /// Submits the form a specific submit button.<br />
        /// Currently only GET and POST is supported as submit methods.<br />
        /// For GET, a form submission query (URL) is built from the form parameters, and the URL is fetched in the session.<br />
        /// For POST, the form content is sent in the POST body in the URL indicated by Action.<br />
        /// Submit button name and value is optional. If not supplied, forms with more than one submit button may not work.
        /// </summary>
        /// <param name="SubmitName">Name of the submit button that was pressed in the form (required if several was available)</param>
        /// <param name="SubmitValue">Value the submit button to use, only used if the SubmitName was specified</param>
        public void Submit(string SubmitName, string SubmitValue) {
            // Both submit paths need an open session; the check runs before any request is built.
            if (Document.Session == null) {
                throw new ApplicationException("Session must be opened to submit HTML form");
            }
            if (Method.ToLower().CompareTo("get") == 0) {
                Document.Session.Get(GetFormQuery(SubmitName, SubmitValue));
            } else if (Method.ToLower().CompareTo("post") == 0) {
                Document.Session.Post(Document.GetAbsoluteURL(Action), PrepareData(SubmitName, SubmitValue));
            } else {
                throw new ApplicationException("HTML method " + Method + " not supported by Submit method yet");
            }
            // Uploads are cleared only after a successful send; an exception above leaves them
            // queued for the next attempt.
            uploadedfilenames.Clear();
            uploadedfiles.Clear();
        }

        /// <summary>
        /// Submits the form a specific submit button.<br />
        /// Currently only GET and POST is supported as submit methods.<br />
        /// For GET, a form submission query (URL) is built from the form parameters, and the URL is asynchronously fetched in the session.<br />
        /// For POST, the form content is sent in the POST body in the URL indicated by Action.<br />
        /// Submit button name and value is optional. If not supplied, forms with more than one submit button may not work.
        /// </summary>
        /// <param name="SubmitName">Name of the submit button that was pressed in the form (required if several was available)</param>
        /// <param name="SubmitValue">Value the submit button to use, only used if the SubmitName was specified</param>
        public void AsyncSubmit(string SubmitName, string SubmitValue) {
            if (Document.Session == null) {
                throw new ApplicationException("Session must be opened to submit HTML form");
            }
            if (Method.ToLower().CompareTo("get") == 0) {
                Document.Session.AsyncGet(GetFormQuery(SubmitName, SubmitValue));
            } else if (Method.ToLower().CompareTo("post") == 0) {
                Document.Session.AsyncPost(Document.GetAbsoluteURL(Action), PrepareData(SubmitName, SubmitValue));
            } else {
                throw new ApplicationException("HTML method " + Method + " not supported by Submit method yet");
            }
            uploadedfilenames.Clear();
            uploadedfiles.Clear();
        }

        /// <summary>
        /// Takes all form inputs and returns an URL-Encoded query string to be sent on form submission.<br />
        /// This function builds a query string starting with the Action attribute (no leading '?' if there is one already). Name and Value pairs are separated with either a '=' or a '&' symbol.<br />
        /// If the submit button was not specified or not known, no submit button will be present in the post data string.
        /// </summary>
        public string GetFormQuery() {
            return GetFormQuery(null, null);
        }

        /// <summary>
        /// Takes all form inputs and returns an URL-Encoded version of Names and Values to be sent on form submission.<br />
        /// This function builds a query string starting with the Action attribute (no leading '?' if there is one already). Name and Value pairs are separated with either a '=' or a '&' symbol.<br />
        /// If the submit button was not specified or not known, no submit button will be present in the post data string.
        /// </summary>
        public string GetUrlEncodedParameters() {
            return GetUrlEncodedParameters(null, null);
        }

        /// <summary>
        /// Submits the form using standard submit button (what is done of the user presses Enter inside the form).<br />
        /// <br />Currently only GET and POST is supported as submit methods.<br />
        /// For GET, a form submission query (URL) is built from the form parameters, and the URL is fetched in the session.<br />
        /// For POST, the form content is sent in the POST body in the URL indicated by Action.
        /// </summary>
        public void Submit() {
            Submit(null, null);
        }

        /// <summary>
        /// Submits the form using standard submit button (what is done of the user presses Enter inside the form).<br />
        /// <br />Currently only GET and POST is supported as submit methods.<br />
        /// For GET, a form submission query (URL) is built from the form parameters, and the URL is asynchronously fetched in the session.<br />
        /// For POST, the form content is sent in the POST body in the URL indicated by Action.
        /// </summary>
        public void AsyncSubmit() {
            AsyncSubmit(null, null);
        }

        /// <summary>
        /// Uploads a file as part of the form submission.<br />
        /// Stealth-HTML will build a multi-part post request containing the file instead of URL-encoded data. Your form must have the correct ENCTYPE, otherwise the file may not be interpreted as intended on the server.
        /// </summary>
        /// <param name="Name">Form element name that the file is associated with.</param>
        /// <param name="Filename">Filename that the file should have being posted in this element.</param>
        /// <param name="Data">File contents that are to be posted. Binary data is supported.</param>
        public void UploadFile(string Name, string Filename, byte[] Data) {
            // Dictionary.Add throws on a duplicate Name, so each field can receive one file per
            // submission until the form is submitted.
            uploadedfilenames.Add(Name, Filename);
            uploadedfiles.Add(Name, Data);
        }

        internal int InternalStartParse(string HTML, int startpos, int len, string HTMLlower, char[] HTMLchars) {
            int pos = startpos;
            int endpos = startpos + len;
            int next, counter;
            // Returns 0 when the text at startpos is not "<form" followed by whitespace or by the
            // '>' of a bare "<form>", so the caller can tell this tag is not a form start.
            if (HTMLlower.Substring(startpos, 5) != "<form" || !(Char.IsWhiteSpace(HTMLlower[startpos + 5]) || HTMLlower[startpos + 5] == '>')) {
                return 0;
            }
            Active = true;
            StartPos = startpos;
            // The character after "<form": attributes follow it, and for "<form>" there are none.
            int wspace = startpos + 5;
            bool InQuotes = false;
            for (counter = pos; counter < endpos; counter++) {
                if (HTMLchars[counter] == '\"') {
                    // With TolerateExtraClosingQuotes set, a quote directly after another quote
                    // does not toggle the state while outside quotes, so a run such as ""x"" does
                    // not leave the scan stuck inside a quoted value.
                    if (!document.Session.TolerateExtraClosingQuotes || InQuotes || counter == pos || HTMLchars[counter - 1] != '\"') {
                        InQuotes = !InQuotes;
                    }
                }
                // A '>' inside a quoted attribute value does not end the tag, unless
                // TolerateNoClosingQuotes is set, in which case the first '>' always ends it.
                if (HTMLchars[counter] == '>' && (document.Session.TolerateNoClosingQuotes || !InQuotes)) {
                    break;
                }
            }
            // Reaching endpos means no closing '>' was found within len characters, so the start
            // tag is unterminated.
            if (counter >= endpos) {
                throw new ApplicationException("Malformed HTML, error F1. See position " + pos.ToString() + ": " + HTML);
            }
            // EndFirstPos points at the '>' of the start tag; the innerHTML taken later begins
            // just after it.
            EndFirstPos = counter;
            // Attribute parsing starts just after the first whitespace following "<form" and stops
            // at the '>' found above; counter is the exclusive end.
            for (pos = wspace + 1; pos < counter;) {
                string n, v;
                next = HTML.IndexOf('=', pos, counter - pos);
                // With no '=' left, the remaining text is treated as one valueless attribute and
                // stored with an empty value; any further bare words after it are joined into that
                // same name.
                if (next == -1) {
                    if (pos >= counter) {
                        break;
                    }
                    n = HTMLlower.Substring(pos, counter - pos).Trim();
                    if (n.Length <= 0) {
                        break;
                    } else {
                        properties[n] = "";
                        break;
                    }
                }
                // An '=' at the current position means an attribute with no name, which is
                // rejected as malformed.
                if (next <= pos) {
                    throw new ApplicationException("Malformed HTML, error F2. See position " + next.ToString() + ": " + HTML);
                }
                // Attribute names are taken from the lowercased copy, so property keys are always
                // lowercase, while values keep their original case.
                n = HTMLlower.Substring(pos, next - pos).Trim();
                next++;
                while (next < counter && Char.IsWhiteSpace(HTMLchars[next])) {
                    next++;
                }
                // An '=' with nothing after it before the '>' gives an empty value.
                if (next >= counter) {
                    v = "";
                    pos = next;
                } else if (HTMLchars[next] == '\"') {
                    next++;
                    // The closing quote is searched only up to the end of the tag; if it is
                    // missing and tolerated, the value ends at the next whitespace instead, or at
                    // the tag end.
                    pos = HTML.IndexOf('\"', next, counter - next);
                    if (pos == -1) {
                        if (!document.Session.TolerateNoClosingQuotes) {
                            throw new ApplicationException("Malformed HTML, error F3. See position " + next.ToString() + ": " + HTML);
                        } else {
                            pos = FirstWhiteSpace(HTML, next, counter - next);
                        }
                    }
                    if (pos == -1) {
                        pos = counter;
                    }
                    if (pos <= next) {
                        v = "";
                    } else {
                        v = HTML.Substring(next, pos - next).Trim();
                    }
                    // Steps over the closing quote or the whitespace that ended the value.
                    pos++;
                    // Skips repeated closing quotes, so for example value="a"" yields "a" and
                    // parsing resumes after both quotes.
                    if (document.Session.TolerateExtraClosingQuotes) {
                        while (pos < counter && HTMLchars[pos] == '\"') {
                            pos++;
                        }
                    }
                } else if (HTMLchars[next] == '\'') {
                    next++;
                    pos = HTML.IndexOf('\'', next, counter - next);
                    if (pos == -1) {
                        if (!document.Session.TolerateNoClosingQuotes) {
                            throw new ApplicationException("Malformed HTML, error F4. See position " + next.ToString() + ": " + HTML);
                        } else {
                            pos = FirstWhiteSpace(HTML, next, counter - next);
                        }
                    }
                    if (pos == -1) {
                        pos = counter;
                    }
                    if (pos <= next) {
                        v = "";
                    } else {
                        v = HTML.Substring(next, pos - next).Trim();
                    }
                    pos++;
                    if (document.Session.TolerateExtraClosingQuotes) {
                        while (pos < counter && HTMLchars[pos] == '\'') {
                            pos++;
                        }
                    }
                } else {
                    // Unquoted values end at the first space, tab, CR or LF, or at the tag end if
                    // there is none.
                    pos = FirstWhiteSpace(HTML, next, counter - next);
                    if (pos == -1) {
                        pos = counter;
                    }
                    if (pos <= next) {
                        v = "";
                    } else {
                        v = HTML.Substring(next, pos - next).Trim();
                    }
                    pos++;
                }
                // A repeated attribute name overwrites the earlier value, so the last occurrence
                // wins.
                properties[n] = v;
                while (pos < counter && Char.IsWhiteSpace(HTMLchars[pos])) {
                    pos++;
                }
            }
            // Returns the length of the start tag including its '>'; for "<form a=1>" at position
            // 0 this is 10.
            return counter + 1 - startpos;
        }

        internal void InternalEndParse(string HTML, int endpos, string HTMLlower, char[] HTMLchars) {
            // Only an exact lowercase match of "</form>" at endpos closes the form; otherwise the
            // form stays Active.
            if (HTMLlower.Substring(endpos, 7) != "</form>") {
                return;
            }
            Active = false;
            EndPos = endpos;
            // outerHTML covers from the '<' of the start tag through the 7 characters of
            // "</form>".
            outerHTML = HTML.Substring(StartPos, EndPos + 7 - StartPos);
            innerHTML = HTML.Substring(EndFirstPos + 1, EndPos - EndFirstPos - 1);

            int counter = EndFirstPos + 1;
            int endpos2 = EndPos;
            int next;
            System.Text.StringBuilder sb = new StringBuilder();
            // Builds innerText by copying the text between tags and dropping everything from each
            // '<' to the next '>'.
            while (counter < endpos2) {
                next = HTML.IndexOf('<', counter, endpos2 - counter);
                if (next == -1) {
                    next = endpos2;
                }
                if (next > counter) {
                    sb.Append(HTML, counter, next - counter);
                }
                if (next >= endpos2) {
                    break;
                }
                // IndexOf returns -1 when no '>' follows, so counter becomes 0 and the loop stops,
                // dropping the unclosed tag's text.
                counter = HTML.IndexOf('>', next, endpos2 - next) + 1;
                if (counter == 0) {
                    break;
                }
            }
            innertext = sb.ToString();
        }

        /// <summary>
        /// Returns the index of the earliest space, tab, CR or LF within length characters from
        /// pos, or -1 if none; 999999 is only a marker for "not found" while taking the minimum.
        /// </summary>
        private int FirstWhiteSpace(string str, int pos, int length) {
            int s = str.IndexOf(' ', pos, length);
            int t = str.IndexOf('\t', pos, length);
            int r = str.IndexOf('\r', pos, length);
            int n = str.IndexOf('\n', pos, length);
            if (s == -1) {
                s = 999999;
            }
            if (t == -1) {
                t = 999999;
            }
            if (n == -1) {
                n = 999999;
            }
            if (r == -1) {
                r = 999999;
            }
            int ret = s;
            if (ret > t) {
                ret = t;
            }
            if (ret > n) {
                ret = n;
            }
            if (ret > r) {
                ret = r;
            }
            if (ret == 999999) {
                return -1;
            }
            return ret;
        }

        /// <summary>
        /// Without uploads the body is the URL-encoded string as ASCII bytes and the session
        /// ContentType is left as it is, unless an earlier upload left it multipart; with uploads
        /// a multipart body is built and ContentType is set to match.
        /// </summary>
        private byte[] PrepareData(string SubmitName, string SubmitValue) {
            if (uploadedfiles.Count == 0) {
                if (document.Session.ContentType.StartsWith("multipart/form-data")) {
                    document.Session.ContentType = "application/x-www-form-urlencoded";
                }
                return System.Text.Encoding.ASCII.GetBytes(GetUrlEncodedParameters(SubmitName, SubmitValue));
            }
            List<string> names = new List<string>();
            List<string> values = new List<string>();
            GetFormParameters(SubmitName, SubmitValue, names, values);
            // A GUID with dashes removed gives a 32-hex-character boundary that is very unlikely
            // to appear in the field data.
            string boundary = System.Guid.NewGuid().ToString().Replace("-", "");
            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms);
            for (int i = 0; i < names.Count && i < values.Count; i++) {
                // A file part is written only when a form field with the same name is collected;
                // an uploaded file whose name matches no collected field is never sent.
                if (uploadedfiles.ContainsKey(names[i]) && uploadedfilenames.ContainsKey(names[i])) {
                    writer.Write("--" + boundary + "\r\n");
                    writer.Write("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", names[i], uploadedfilenames[names[i]]);
                    writer.Write("Content-Type: application/octet-stream\r\n\r\n");
                    // The writer must be flushed before writing raw bytes to the stream, or
                    // buffered header text would land after the file contents.
                    writer.Flush();
                    ms.Write(uploadedfiles[names[i]], 0, uploadedfiles[names[i]].Length);
                    writer.Write("\r\n");
                } else {
                    writer.Write("--" + boundary + "\r\n");
                    // Plain field values are written as text with the writer's default encoding
                    // and without escaping.
                    writer.Write("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n", names[i], values[i]);
                }
            }
            // The closing boundary carries a trailing "--" to mark the end of the multipart body.
            writer.Write("--" + boundary + "--\r\n");
            writer.Flush();
            // The boundary in the header must equal the one used in the body, so both come from
            // the same variable.
            document.Session.ContentType = "multipart/form-data; boundary=" + boundary;
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Exception thrown when a HTML Parse exception occurs.<br />
    /// Inherits the ApplicationException class.
    /// </summary>
    public class HTMLParseException : ApplicationException {
        /// <summary>
        /// HTML chunk that was parsed when the error occured.
        /// </summary>
        public string HTML;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Message">Message of the exception</param>
        /// <param name="InnerException">Inner exception that was thrown that caused this exception</param>
        /// <param name="HTML">HTML chunk that was parsed when the error occured</param>
        public HTMLParseException(string Message, Exception InnerException, string HTML) : base(Message, InnerException) {
            this.HTML = HTML;
        }
    }
}
