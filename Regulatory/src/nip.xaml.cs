/*
 * Builds the page's rich text from resource strings and turns placeholders such as "{0}" into link
 * items. Each entry in Paragraphs is passed, with pattern and Items, to
 * RichTextItem.BuildParagraph. The keys of Items must match the placeholders in the text.
 * OnNavigatedTo initializes the items, rebuilds the blocks and logs that the page opened.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Regulatory.Resources;
using System.Windows.Markup;

namespace Regulatory
{
    public partial class nip : PhoneApplicationPage
    {
        private string pattern;
        private List<string> Paragraphs;
        private Dictionary<string, RichTextItem> Items;

        public nip()
        {
            // Matches an opening brace, then one or more characters that are not a closing brace,
            // then a closing brace. So "{0}" matches but "{}" does not.
            this.pattern = "[{][^}]+[}]";
            this.Paragraphs = new List<string>
            {
                AppResources.NwwpFUEBetterTogetherText
            };

            // RichTextBox - Objects within this dictionary must also have a corresponding
            // string in the substring list above.
            this.Items = new Dictionary<string, RichTextItem>
            {
                {
                    "{0}", new RichTextItem
                    {
                        LinkName = "MoreInfoOnline",
                        Text = AppResources.NwwpFUEBetterTogetherFindOutMoreInfoLinkText.Trim(),
                        UriString = "http://www.microsoft.com/mobile/privacy",
                    }
                }
            };

                InitializeComponent();

                object physicalScreenResolutionObjectValue;
                if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out physicalScreenResolutionObjectValue))
                {
                    var physicalScreenResolution = (Size)physicalScreenResolutionObjectValue;

                    Size Resolution1080x1920 = new Size(1080, 1920);
                    // Applies the same 80% scaling that MainPage uses on a 1080 by 1920 screen,
                    // here to the rich text only.
                    if (physicalScreenResolution == Resolution1080x1920)
                    {
                        this.RichTextContent.FontSize = this.RichTextContent.FontSize * 0.8;
                    }
                }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.CurrentScreen = "NokiaImprovementProgramPage";
            // Items are initialized on every arrival, before BuildParagraph uses them.
            foreach (var item in this.Items.Values) { item.Initialize(); }

            // Populate paragraphs
            this.RichTextContent.Blocks.Clear();
            // Blocks are cleared first, so returning to the page rebuilds the text instead of
            // appending a second copy.
            foreach (var item in this.Paragraphs)
            {
                this.RichTextContent.Blocks.Add(RichTextItem.BuildParagraph(item, this.pattern, this.Items));
            }

            App.AnalyticsUserLog("PageOpened");
        }
    }
}
