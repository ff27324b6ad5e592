/*
 * Stand-in for Internet Explorer's HTML engine (the COM library mshtml), which this machine lacks.
 * It holds only what YoutubeThread.DownloadVideo calls: a document that loads a page from a URL
 * with WebClient (so it goes through the same proxy setting as the rest of the program), parses it
 * with HtmlAgilityPack and hands out its anchors, each href resolved against the page's address.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;

namespace mshtml
{
	public interface IHTMLElement
	{
	}

	public interface IHTMLElementCollection : IEnumerable
	{
	}

	public interface IHTMLDocument2
	{
		void write(params object[] psarray);
		void close();
	}

	public interface IHTMLDocument4
	{
		IHTMLDocument2 createDocumentFromUrl(string bstrUrl, string bstrOptions);
	}

	public class HTMLAnchorElementClass : IHTMLElement
	{
		private string m_sHref;

		public HTMLAnchorElementClass(string sHref)
		{
			m_sHref = sHref;
		}

		public string href
		{
			get { return m_sHref; }
		}
	}

	public class HTMLDocumentClass : IHTMLDocument2, IHTMLDocument4
	{
		private HtmlAgilityPack.HtmlDocument m_Document = new HtmlAgilityPack.HtmlDocument();
		private Uri m_BaseUri;
		private StringBuilder m_Written = new StringBuilder();
		private string m_sReadyState = "loading";

		public string readyState
		{
			get { return m_sReadyState; }
		}

		public void write(params object[] psarray)
		{
			foreach (object o in psarray)
			{
				m_Written.Append(o);
			}
		}

		public void close()
		{
			m_Document.LoadHtml(m_Written.ToString());
			m_sReadyState = "complete";
		}

		public IHTMLDocument2 createDocumentFromUrl(string bstrUrl, string bstrOptions)
		{
			HTMLDocumentClass document = new HTMLDocumentClass();
			using (WebClient client = new WebClient())
			{
				client.Encoding = Encoding.UTF8;
				document.write(client.DownloadString(bstrUrl));
			}
			document.m_BaseUri = new Uri(bstrUrl);
			document.close();
			return document;
		}

		/// <summary>
		/// Only anchors are modelled: each "a" element comes back as an HTMLAnchorElementClass whose
		/// href is absolute, or null where the element has none.
		/// </summary>
		public IHTMLElementCollection getElementsByTagName(string v)
		{
			ElementCollection elements = new ElementCollection();
			foreach (HtmlAgilityPack.HtmlNode node in m_Document.DocumentNode.Descendants(v.ToLower()))
			{
				string sHref = node.GetAttributeValue("href", null);
				Uri link;
				if (sHref != null && m_BaseUri != null && Uri.TryCreate(m_BaseUri, HtmlAgilityPack.HtmlEntity.DeEntitize(sHref), out link))
				{
					sHref = link.AbsoluteUri;
				}
				elements.Add(new HTMLAnchorElementClass(sHref));
			}
			return elements;
		}

		private class ElementCollection : ArrayList, IHTMLElementCollection
		{
		}
	}
}
