using System.Windows;

using Regulatory.Resources;

namespace Regulatory
{
    /// <summary>
    /// Exposes the generated AppResources to XAML bindings through a single shared instance.
    /// </summary>
    public class LocalizedStrings
    {
        public LocalizedStrings() 
        {
        }

        private static AppResources localizedResources
            = new AppResources();

        public AppResources LocalizedResources
        {
            get
            {
                return localizedResources;
            }
        }


    }
}
