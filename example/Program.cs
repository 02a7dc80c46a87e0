using System;
using WebLibrary;

namespace Example
{
	/// <summary>
	/// Gets a page, prints its text and its forms, then submits the first form and prints the page that comes back.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			if(args.Length < 1)
			{
				Console.WriteLine("usage: dotnet run --project example -- URL");
				return;
			}
			HttpRequest.RegisterPrefixes();
			WebSession session = new WebSession();
			session.Get(args[0]);
			Console.WriteLine(session.Document.Body.InnerText);
			HTMLForm first = null;
			foreach(HTMLForm form in session.Document.Forms.Values)
			{
				Console.WriteLine("form " + form.Name + ": " + form.GetFormQuery());
				if(first == null)
				{
					first = form;
				}
			}
			if(first != null)
			{
				first.Submit();
				Console.WriteLine(session.Document.URL);
				Console.WriteLine(session.Document.Body.InnerText);
			}
		}
	}
}
