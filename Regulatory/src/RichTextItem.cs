/*
 * Wraps one named link: Initialize turns its text and address into a Hyperlink whose click logs
 * the name and opens either the browser or an in-app page. BuildParagraph splices these links, or
 * their plain text, into a paragraph in place of matching tokens.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Phone.Tasks;

namespace Regulatory
{
    public class RichTextItem
    {
        public string LinkName { get; set; }
        public Hyperlink Link { get; private set; }
        public string Text { get; set; }
        public string UriString { get; set; }
        public Uri Uri { get; private set; }

        public RichTextItem()
        {
            Link = null;
            Text = String.Empty;
            UriString = String.Empty;
            Uri = null;
        }

        /// <summary>
        /// Each call creates and subscribes a new Hyperlink, so it must run before BuildParagraph
        /// reads Link, which is null until then.
        /// </summary>
        public void Initialize()
        {
            Link = new Hyperlink();
            Link.Inlines.Add(Text);
            if (string.IsNullOrWhiteSpace(UriString))
            {
                Uri = null;
            }
            else
            {
                try
                {
                    // Text starting with http is parsed as absolute, anything else as relative,
                    // e.g. /nip.xaml; a parse failure leaves Uri null, so the link still shows but
                    // a click only logs.
                    Uri = new Uri(UriString, (UriString.StartsWith("http")) ? UriKind.Absolute : UriKind.Relative);
                }
                catch (UriFormatException)
                {
                    // Fail silently. This should never happen in production.
                    Uri = null;
                }
            }
            Link.Click += Link_Click;
            Link.MouseOverForeground = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
        }


        private void Link_Click(object sender, RoutedEventArgs e)
        {
            App.AnalyticsUserLog(LinkName + "_Click");

            if (Uri == null)
            {
                return;
            }

            // Absolute addresses open in the external browser; relative ones navigate the app's
            // own frame.
            if (Uri.IsAbsoluteUri)
            {
                WebBrowserTask webTask = new WebBrowserTask();
                webTask.Uri = Uri;
                webTask.Show();
            }
            else
            {
                App.RootFrame.Navigate(Uri);
            }
        }

        /// <summary>
        /// Copies the text before each token, then its replacement: plain text for a blank address,
        /// the link otherwise, or the token itself when unknown. For "See {1} now" with {1} known:
        /// "See ", the link, " now", a line break.
        /// </summary>
        public static Paragraph BuildParagraph(string text, string pattern, Dictionary<string, RichTextItem> Items)
        {
            Regex regEx = new Regex(pattern);
            Paragraph paragraph = new Paragraph();
            int currentPosition = 0;
            while (regEx.IsMatch(text, currentPosition))
            {
                Match m = regEx.Match(text, currentPosition);
                paragraph.Inlines.Add(text.Substring(currentPosition, m.Index - currentPosition));
                if (Items.ContainsKey(m.Value))
                {
                    if (string.IsNullOrWhiteSpace(Items[m.Value].UriString))
                    {
                        paragraph.Inlines.Add(Items[m.Value].Text);
                    }
                    else
                    {
                        paragraph.Inlines.Add(Items[m.Value].Link);
                    }
                }
                else
                {
                    paragraph.Inlines.Add(m.Value);
                }
                currentPosition = m.Index + m.Length;
            }

            paragraph.Inlines.Add(text.Substring(currentPosition));
            paragraph.Inlines.Add(new LineBreak());

            return paragraph;
        }
    }
}
