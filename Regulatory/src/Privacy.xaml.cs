/*
 * Shows the privacy and agreements page as rich text whose paragraphs hold brace tokens such as
 * {2}, each swapped for a tappable link by RichTextItem.BuildParagraph. The constructor sets the
 * token pattern, the paragraph list and the token-to-link table. OnNavigatedTo adds the {5} entry
 * from the query string, builds a fresh hyperlink for every entry, then rebuilds all paragraphs,
 * so links are initialized before paragraphs read them.
 */
using System.Windows;
using System.Windows.Documents;
using System;
using System.Collections.Generic;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;
using Regulatory.Resources;


namespace Regulatory
{
    public partial class privacy : PhoneApplicationPage
    {
        // Text to bee shown in the app
        private string pattern;
        private List<string> Paragraphs;
        private Dictionary<string, RichTextItem> Items;

        // Constructor
        public privacy()
        {
            // Matches an opening brace, one or more non-brace characters and a closing brace, so
            // {12} is a token but {} is not.
            pattern = @"[{][^}]+[}]";
            // The first paragraph is resource text that may embed tokens; the rest are single
            // tokens that render as one link each. {5} has no entry until OnNavigatedTo runs.
            Paragraphs = new List<string>(){
                AppResources.NwwpAdditionalInfoWeCareDialogText, "{2}", "{3}", "{5}"};
            Items = new Dictionary<string, RichTextItem>
            {
                { "{0}", new RichTextItem(){
                    LinkName = "NokiaTermsOfUse", 
                    Text = AppResources.NwwpAdditionalInfoServiceTermsLinkTextblockText.Trim(), 
                    UriString="http://www.vendor.example/mobile/serviceterms"}
                },
                { "{1}", new RichTextItem(){
                    LinkName = "PrivacyPolicy", 
                    Text = AppResources.NwwpAdditionalInfoPrivacyPolicyLinkTextblockText.Trim(), 
                    UriString="http://www.vendor.example/mobile/privacypolicy"}
                },
                { "{2}", new RichTextItem(){
                    LinkName = "NokiaImprovementProgram", 
                    Text = AppResources.NwwpAdditionalInfoNokiaImprovementProgramText.Trim(), 
                    UriString = "/nip.xaml" }
                },
                { "{3}",  new RichTextItem(){
                    LinkName = "WindowsPhoneSWLicenseTerms", 
                    Text = AppResources.NwwpAdditionalInfoWindowsSWLicenceText.Trim(), 
                    UriString="http://www.vendor.example/mobile/wpslt"}
                },
                { "{4}",  new RichTextItem(){
                    LinkName = "CopyrightNotices", 
                    Text = AppResources.NwwpAdditionalInfoCopyrightNoticesText.Trim(), 
                    UriString="http://www.vendor.example/mobile/opensource/legalnotice"}
                }        
            };
            

            InitializeComponent();

            object resolution;
            if (DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out resolution) == true &&
                (Size)resolution == new Size(1080, 1920))
            {
                // Only a reported 1080 by 1920 resolution shrinks the text, e.g. a font size of 20
                // becomes 16.
                PrivacyInfo.FontSize = PrivacyInfo.FontSize * 0.8;
            }
            
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            App.CurrentScreen = "PoliciesAndAgreemenetsPage";

            string legalnotice = "legalnotice";
            if (this.NavigationContext.QueryString.ContainsKey("legalnotice"))
            {
                legalnotice = this.NavigationContext.QueryString["legalnotice"];
            }

            // Assigning through the indexer replaces the entry on each visit instead of throwing
            // on a duplicate key; with query value abc the link's last path segment becomes abc.
            Items["{5}"] = new RichTextItem()
            {
                LinkName = "CopyrightNotices",
                Text=AppResources.NwwpAdditionalInfoCopyrightNoticesText,
                UriString = string.Format("http://www.vendor.example/mobile/opensource/{0}", legalnotice)
            };

            foreach (RichTextItem item in Items.Values)
            {
                item.Initialize();
            }

            // Clearing first keeps repeated navigations from stacking copies of every paragraph.
            PrivacyInfo.Blocks.Clear();
            foreach (string paragraph in Paragraphs)
            {
                PrivacyInfo.Blocks.Add(RichTextItem.BuildParagraph(paragraph, pattern, Items));
            }

            App.AnalyticsUserLog("PageOpened");
        }
    }
}
