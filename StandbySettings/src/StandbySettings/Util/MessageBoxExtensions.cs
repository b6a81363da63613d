using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace StandbySettings.Util
{
    /// <summary>
    /// Wraps the XNA Guide Begin/End message box pair in a Task; the result is the pressed button's
    /// index, or null if dismissed without choosing. Button 0 gets focus.
    /// </summary>
    class MessageBoxExtensions
    {

        /// <summary> 
        /// Show a message box asynchronously
        /// </summary> 
        /// <param name="title">The title.</param> 
        /// <param name="content">The content.</param> 
        /// <param name="buttons">The buttons.</param> 
        /// <param name="icon">The icon.</param> 
        /// <returns>nullable int that hold the result from user</returns> 
        public static Task<int?> ShowMessageBoxAsync(string title, string content, string[] buttons, MessageBoxIcon icon)
        {
            // invoke the good flavor of Show Message Box
            var result = Guide.BeginShowMessageBox(title, content, buttons, 0, icon, null, null);
            // turn the async result into a Task
            return Task<int?>.Factory.FromAsync(result, Guide.EndShowMessageBox);
        }
    }
}
