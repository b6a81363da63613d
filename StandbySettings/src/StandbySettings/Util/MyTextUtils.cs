/*
 * Renders user text into images: square and wide tile backgrounds saved as JPEG files, and a
 * transparent bitmap of word-wrapped lines for the standby screen. UpdateLiveTile calls RenderTile
 * once for each tile size, and RenderTile uses FitText to shorten over-long text before writing
 * the picture into shared isolated storage. It then points a FlipTileData at those files and
 * updates or pins the tile. CreateTextImage lays text out by hand, one TextBlock per line, and
 * scales fonts and spacing by ResolutionHelper.UIScale.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using StandbySettings.L10n.Resx;
using StandbySettings.Pages;
using Nokia.StandbySettings.Model;

namespace StandbySettings.Util
{
    /// <summary>
    /// Handles text creation and placing
    /// </summary>
    class MyTextUtils
    {
        /// <summary>
        /// Converts the device's physical screen size into a resolution class and a scale factor,
        /// so that layout constants written for a 480-pixel-wide screen can be multiplied up for
        /// larger screens.
        /// </summary>
        public static class ResolutionHelper
        {
            public static Resolutions CurrentResolution
            {
                get
                {
                    // The value is cast straight to Size, so a property that is not a Size throws
                    // InvalidCastException here, before any resolution is matched.
                    object obj = DeviceExtendedProperties.GetValue("PhysicalScreenResolution");
                    Size size = (Size)obj;

                    if (size.Equals(new Size(480, 800)))
                        return Resolutions.WVGA;
                    if (size.Equals(new Size(768, 1280)))
                        return Resolutions.WXGA;
                    if (size.Equals(new Size(720, 1280)))
                        return Resolutions.HD720p;
                    if (size.Equals(new Size(1080, 1920)))
                        return Resolutions.FullHD;
                    // Only these four exact width-and-height pairs are recognised; any other size,
                    // including a swapped landscape pair, throws, and so does UIScale and
                    // CreateTextImage, since both read this property.
                    throw new InvalidOperationException("Unknown resolution");
                }
            }

            /// <summary>
            /// Each factor is the screen width divided by 480: 768/480 = 1.6, 720/480 = 1.5 and
            /// 1080/480 = 2.25, so a constant such as LINE_HEIGHT 54 becomes 86.4 on WXGA.
            /// </summary>
            public static double UIScale
            {
                get
                {
                    switch (CurrentResolution)
                    {
                        case Resolutions.WVGA:
                            return 1.0;
                        case Resolutions.WXGA:
                            return 1.6;
                        case Resolutions.FullHD:
                            return 2.25;
                        case Resolutions.HD720p:
                            return 1.5;
                        default:
                            throw new InvalidOperationException("Unknown resolution");
                    }
                }
            }
        }

        public enum Resolutions
        {
            WVGA,
            WXGA,
            FullHD,
            HD720p
        };

        /// <summary>
        /// Left inset of every line in CreateTextImage, in WVGA units; it is multiplied by UIScale
        /// and is also subtracted from the usable line width.
        /// </summary>
        private const double IMAGE_MARGIN_X = 24;
        /// <summary>
        /// Advance used for the first placed line, or the first blank paragraph, of the standby
        /// image; every later line advances by the LINE_SPACING value of the chosen size instead.
        /// </summary>
        private const double LINE_HEIGHT = 54;
        
        // Small text size.
        private const double IMAGE_FONT_SIZE_SMALL = 31.67;
        /// <summary>
        /// Line spacings go with the matching IMAGE_FONT_SIZE constant below; both are scaled by
        /// UIScale, for example Medium on HD720p gives font 42 * 1.5 = 63 and spacing 46 * 1.5 =
        /// 69.
        /// </summary>
        private const double LINE_SPACING_SMALL = 35;

        // Medium text size.
        private const double LINE_SPACING_MEDIUM = 46;

        // Large text size.
        private const double LINE_SPACING_LARGE = 56.5;

        private const double IMAGE_FONT_SIZE_MEDIUM = 42;

        private const double IMAGE_FONT_SIZE_LARGE = 52; 

        /// <summary>
        /// Pixel size, font size and text inset for each tile picture. The text area is the size
        /// minus the margins, so Medium gets 336 - 20 - 20 = 296 wide and 336 - 20 - 50 = 266 high,
        /// leaving the bottom 50 pixels free of text.
        /// </summary>
        private static readonly Dictionary<TileSize, TileLayout> TILE_LAYOUTS = new Dictionary<TileSize, TileLayout>
        {
            {
                TileSize.Small,
                new TileLayout(
                    width: 159,
                    height: 159,
                    fontSize: 22,
                    margin: new Thickness(
                        left: 15,
                        top: 15,
                        right: 15,
                        bottom: 15))
                    
            },
            {
                TileSize.Medium,
                new TileLayout(
                    width: 336,
                    height: 336,
                    fontSize: 32,
                    margin: new Thickness(
                        left: 20,
                        top: 20,
                        right: 20,
                        bottom: 50))
            },
            {
                TileSize.Wide,
                new TileLayout(
                    width: 691,
                    height: 336,
                    fontSize: 32,
                    margin: new Thickness(
                        left: 20,
                        top: 20,
                        right: 20,
                        bottom: 50))
            }
        };

        /// <summary>
        /// Read-only layout record; the private setters are only assigned in the constructor, which
        /// chains to this() so every auto-property is initialised before it is set.
        /// </summary>
        private struct TileLayout
        {
            public int Width { get; private set; }
            public int Height { get; private set; }
            public Thickness Margin { get; private set; }
            public double FontSize { get; private set; }

            public TileLayout(int width, int height, double fontSize, Thickness margin) : this()
            {
                Width = width;
                Height = height;
                FontSize = fontSize;
                Margin = margin;
            }
        }

        private enum TileSize
        {
            Small,
            Medium,
            Wide
        }

        /// <summary>
        /// Draws the text in white on the phone's accent colour at the tile's pixel size, shrinks
        /// it to fit, and saves it as /Shared/ShellContent/&lt;filename&gt;.jpg, replacing any
        /// earlier file with that name.
        /// </summary>
        private static void RenderTile(string text, TileSize tileSize, string filename)
        {
            // The resource string must be an enum name such as LeftToRight or RightToLeft,
            // otherwise Enum.Parse throws; it sets both canvas and text so right-to-left languages
            // are mirrored.
            var flowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);

            var tileLayout = TILE_LAYOUTS[tileSize];

            Canvas canvas = new Canvas
            {
                FlowDirection = flowDirection,
                Width = tileLayout.Width,
                Height = tileLayout.Height,
                Background = new SolidColorBrush(
                    (Color)Application.Current.Resources["PhoneAccentColor"])
            };

            TextBlock block = new TextBlock();
            block.Text = text;
            block.FontFamily = (FontFamily)Application.Current.Resources["PhoneFontFamilySemiBold"];
            block.FlowDirection = flowDirection;
            block.FontWeight = FontWeights.Normal;
            block.Margin = tileLayout.Margin;
            // The block width is narrowed by both side margins so wrapping happens inside the
            // inset, e.g. 691 - 20 - 20 = 651 for the wide tile.
            block.Width = tileLayout.Width - tileLayout.Margin.Left - tileLayout.Margin.Right;
            block.TextWrapping = TextWrapping.Wrap;
            block.Foreground = new SolidColorBrush(Colors.White);
            block.FontSize = tileLayout.FontSize;

            double maxHeight = tileLayout.Height - tileLayout.Margin.Top - tileLayout.Margin.Bottom;
            // FitText runs before the height is fixed, because it measures ActualHeight of the
            // wrapped text; with a fixed Height the measurement would not reflect the text, and
            // cutting would go wrong.
            FitText(block, text, String.Empty, maxHeight);

            // Pinning the height afterwards keeps the block inside the tile even if the shortened
            // text still measures close to the limit.
            block.Height = tileLayout.Height - tileLayout.Margin.Top - tileLayout.Margin.Bottom;

            canvas.Children.Add(block);
            // Renders the canvas, with its fixed Width and Height, into a pixel bitmap; the null
            // transform means the content is drawn at its own coordinates.
            WriteableBitmap bmap = new WriteableBitmap(canvas, null);

            bool fileDeleted = false;
            
            // Delete the old file
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists("/Shared/ShellContent/" + filename + ".jpg"))
                {
                    try
                    {
                        isoStore.DeleteFile("/Shared/ShellContent/" + filename + ".jpg");
                    }
                    catch (Exception)
                    {
                        // Error deleting the file
                        fileDeleted = true;
                        Logging.LogInfo("MyTextUtilHelper.RenderText(): Could not delete file, generated filename:" + filename);
                    }
                }

                // Write the new JPG file.
                try
                {
                    if (!fileDeleted)
                    {
                        // FileMode.Create truncates any file left over, and the path must match
                        // the isostore URIs built in UpdateLiveTile or the tile will show no
                        // picture.
                        using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream("/Shared/ShellContent/" + filename + ".jpg", System.IO.FileMode.Create, isoStore))
                        {
                            // Orientation 0 and quality 100 save the full-size bitmap with the
                            // least JPEG compression.
                            bmap.SaveJpeg(fileStream, bmap.PixelWidth, bmap.PixelHeight, 0, 100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Write errors are only logged, so the tile may still be updated to point at
                    // an older or absent image.
                    Logging.LogError("Error : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Update flip tile.
        /// </summary>
        /// <param name="info">Text to show on tile.</param>
        /// <param name="createIfNotFound">Create a tile if one is not found.</param>
        public static void UpdateLiveTile(string info, bool createIfNotFound)
        {
            // Back content and back images are cleared, so the tile shows only the rendered front
            // images and the title.
            FlipTileData tileData = new FlipTileData();
            tileData.Title = AppResources.NwwpDisplaytouchsettingsPBWordArtTextTitle;
            tileData.BackContent = "";
            tileData.WideBackContent = "";
            tileData.WideBackBackgroundImage = null;
            tileData.BackBackgroundImage = null;

            string smallString = info;

            // With no text to show, the small tile is filled with the word-art tile text repeated
            // ten times, each copy followed by a space, so that it is not blank; the medium and
            // wide tiles still get the empty text.
            if (string.IsNullOrWhiteSpace(info))
            {
                smallString = "";
                for (int i = 0; i < 10; i++)
                {
                    smallString = smallString + AppResources.NwwpDisplaytouchsettingsPBWordArtTileText + " ";
                }
            }
            
            // Every image is rendered and written before the tile is touched, because the shell
            // reads the files as soon as it gets the URIs.
            RenderTile(smallString, TileSize.Small, "SmallBackgroundImage");
            tileData.SmallBackgroundImage = new Uri("isostore:/Shared/ShellContent/SmallBackgroundImage.jpg", UriKind.Absolute);
            RenderTile(info, TileSize.Medium, "MediumBackgroundImage");
            tileData.BackgroundImage = new Uri("isostore:/Shared/ShellContent/MediumBackgroundImage.jpg", UriKind.Absolute);
            RenderTile(info, TileSize.Wide, "WideBackgroundImage");
            tileData.WideBackgroundImage = new Uri("isostore:/Shared/ShellContent/WideBackgroundImage.jpg", UriKind.Absolute);

            // The app's text tile is found by its navigation target; the first tile whose URI
            // contains the page name is used, and others with the same target are left unchanged.
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("MyTextPage.xaml"));

            if (tile != null)
            {
                tile.Update(tileData);
            }
            else
            {
                if (createIfNotFound)
                {
                    // The third argument asks for a tile that can be resized to wide, which is why
                    // a wide background image is supplied above.
                    ShellTile.Create(new Uri("/Pages/MyTextPage.xaml", UriKind.Relative), tileData, true);
                }
            }
        }


        /// <summary>
        /// Updates and renders the final image that gets into the standby showing.
        /// </summary>
        public static WriteableBitmap CreateTextImage(uint maxWidth, uint maxHeight, string content, MyTextPage.TextSize textSize, MyTextPage.TextStyle textMode)
        {
            // The result stays null for null, empty or whitespace-only content, so callers must
            // expect no bitmap in that case.
            WriteableBitmap imageBitmap = null;
            if (!String.IsNullOrWhiteSpace(content))
            {
                double res = ResolutionHelper.UIScale;
                Canvas contentCanvas = new Canvas();
                contentCanvas.Background = new SolidColorBrush(Colors.Transparent);
                // The canvas is transparent and sized to the requested area, so only the white
                // text is drawn onto whatever lies behind the image.
                contentCanvas.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);

                double fontSize = 0;
                double lineSpacing = 0;
                // A text size that matches none of these cases leaves font size and spacing at 0.
                switch (textSize)
                {
                    case MyTextPage.TextSize.Small:
                        fontSize = IMAGE_FONT_SIZE_SMALL * res;
                        lineSpacing = LINE_SPACING_SMALL * res;
                        break;
                    case MyTextPage.TextSize.Medium:
                        fontSize = IMAGE_FONT_SIZE_MEDIUM * res;
                        lineSpacing = LINE_SPACING_MEDIUM * res;
                        break;
                    case MyTextPage.TextSize.Large:
                        fontSize = IMAGE_FONT_SIZE_LARGE * res;
                        lineSpacing = LINE_SPACING_LARGE * res;
                        break;
                }
                // All line blocks share this one font object, created by family name rather than
                // from application resources.
                FontFamily fontFamily = new FontFamily("Segoe WP regular");

                double imageMarginX = IMAGE_MARGIN_X * res;
                double imageLineHeight = LINE_HEIGHT * res;
                contentCanvas.Width = maxWidth;
                contentCanvas.Height = maxHeight;

                // This flag marks the first placed line. That line advances by
                // LINE_HEIGHT * scale. Every later line, or blank paragraph, advances by the line
                // spacing of the chosen text size.
                bool isFirstLine = true;
                // Note mode word-wraps each paragraph once and stops at the bottom edge; any other
                // style takes the else branch, which breaks by character and repeats the content
                // until the area is full.
                if (textMode == MyTextPage.TextStyle.Note)
                {
                    // WORDART
                    double maxTextHeight = maxHeight;
                    double textMaxWidth = maxWidth - imageMarginX;
                    double actualHeight = 0;
                    bool break_ = false;
                    // Paragraphs are split on carriage return only, so a text with "\r\n" line
                    // ends leaves a leading '\n' in each later paragraph.
                    string[] paragraphs = content.Split("\r".ToCharArray());
                    foreach (string paragraph in paragraphs)
                    {
                        TextBlock textBlock1 = CreateTextBlock(textMaxWidth, fontSize, fontFamily);
                        // A blank or whitespace-only paragraph adds no block but still takes one
                        // line of vertical space; reaching the bottom here ends the whole layout.
                        if (string.IsNullOrWhiteSpace(paragraph))
                        {
                            actualHeight += imageLineHeight;

                            if (isFirstLine)
                            {
                                isFirstLine = false;
                                imageLineHeight = lineSpacing;
                            }
                            if (actualHeight >= maxTextHeight)
                            {
                                break_ = true;
                            }
                        }
                        else
                        {
                            // Need to check text by words to account for word wrapping at the window width.
                            string[] words = paragraph.Split(" ".ToCharArray());

                            string previousText = "";
                            bool isFirstWord = true;
                            // Words are added one at a time to an unwrapped block, and ActualWidth
                            // is measured after each, which finds where the line must break. A
                            // word that pushes a line past the width is taken out again, and i--
                            // runs it again as the first word of the next line.
                            for (int i = 0; i < words.Length; i++)
                            {
                                if (isFirstWord == false) textBlock1.Text = textBlock1.Text + " ";
                                textBlock1.Text = textBlock1.Text + words[i];

                                // If the very first word of a line is already too wide, it is kept
                                // alone on that line and extends past the right edge, because the
                                // blocks do not wrap.
                                if (textBlock1.ActualWidth > textMaxWidth)
                                {
                                    // Whole word doesn't fit to screen. Need to use previous text.
                                    if (isFirstWord == false)
                                    {
                                        textBlock1.Text = previousText;
                                        i--;
                                    }
                                    // Previous word wrapped to next line. This line is complete.
                                    if (actualHeight + imageLineHeight <= maxTextHeight)
                                    {
                                        contentCanvas.Children.Add(textBlock1);
                                        Canvas.SetLeft(textBlock1, imageMarginX);
                                        // The top is set to the line's bottom minus the font size,
                                        // so text sits at the same baseline whatever the size.
                                        // Example on WVGA, small text: the first line gets top 0 +
                                        // 54 - 31.67 = 22.33; the second gets 54 + 35 - 31.67 =
                                        // 57.33.
                                        Canvas.SetTop(textBlock1, actualHeight + imageLineHeight - fontSize);
                                        actualHeight += imageLineHeight;
                                    }
                                    else
                                    {
                                        // A line that would cross maxHeight is dropped, and break_
                                        // also stops the outer paragraph loop, so all later text
                                        // is cut off.
                                        break_ = true;
                                        break;
                                    }
                                    isFirstWord = true;
                                    previousText = "";
                                    textBlock1 = CreateTextBlock(textMaxWidth, fontSize, fontFamily); // Need new text block (since previous one is full already).
                                    if (isFirstLine)
                                    {
                                        isFirstLine = false;
                                        imageLineHeight = lineSpacing;
                                    }
                                }
                                else // In the middle  of the paragraph
                                {
                                    if (isFirstLine)
                                    {
                                        isFirstLine = false;
                                        imageLineHeight = lineSpacing;
                                    }
                                    previousText = textBlock1.Text;
                                    isFirstWord = false;
                                }
                            }
                            // Places the unfinished last line of the paragraph; a paragraph that
                            // ended exactly at a wrap leaves an empty block, which is skipped
                            // rather than taking a line.
                            if (actualHeight + imageLineHeight <= maxTextHeight)
                            {
                                if (string.IsNullOrWhiteSpace(textBlock1.Text))
                                {
                                    continue;
                                }

                                // Add last line or empty line if wordwrap happend at the very end, so that textBlock1 is empty.
                                contentCanvas.Children.Add(textBlock1);
                                Canvas.SetLeft(textBlock1, imageMarginX);
                                Canvas.SetTop(textBlock1, actualHeight + imageLineHeight - fontSize);
                                actualHeight += imageLineHeight;
                            }
                            else
                            {
                                break_ = true;
                                break;
                            }
                        }
                        if (break_)
                        {
                            break;
                        }
                    }
                }
                else // TextMode.EditMe
                {
                    // The usable width is 2% wider than the area before the margin is taken off,
                    // e.g. 480 * 1.02 - 24 = 465.6 on WVGA, so lines may reach a little beyond the
                    // right edge.
                    double textMaxWidth = (maxWidth * 1.02) - imageMarginX;
                    double maxTextHeight = maxHeight;
                    double actualHeight = 0;

                    string savedText = content;
                    if (!String.IsNullOrWhiteSpace(savedText))
                    {
                        // A space is appended so that, when the paragraph loop repeats, the end of
                        // the text is kept apart from its next copy; the final paragraph's
                        // leftover characters are not flushed and run straight on into the
                        // repeated text.
                        savedText = savedText + " ";
                        string[] paragraphs = savedText.Split("\r".ToCharArray());

                        bool break_ = false;                        
                        double lineHeight = 0;
                        TextBlock textBlock1 = CreateTextBlock(textMaxWidth, fontSize, fontFamily);
                        // The do-while runs through the paragraphs again and again, carrying the
                        // unfinished block over, until a line or blank advance no longer fits, so
                        // short text is repeated down the full height of the image.
                        do
                        {
                            for (int i = 0; i < paragraphs.Length; i++)
                            {
                                string paragraph = paragraphs[i];
                                if (!string.IsNullOrWhiteSpace(paragraph))
                                {
                                    for (int j = 0; j < paragraph.Length; j++)
                                    {
                                        // Text is built one character at a time, not by word, so
                                        // lines break inside words; the character that reaches or
                                        // passes the width stays on the line being closed.
                                        textBlock1.Text += paragraph[j];
                                        if (textBlock1.ActualWidth >= textMaxWidth)
                                        {
                                            // The fit test uses the larger of the measured block
                                            // height and the current line advance, but the
                                            // position still moves by the line advance alone.
                                            lineHeight = textBlock1.ActualHeight;

                                            // lineHeight must not be under the lineheight defined 
                                            if (imageLineHeight > lineHeight)
                                            {
                                                lineHeight = imageLineHeight;
                                            }

                                            if (actualHeight + lineHeight <= maxTextHeight)
                                            {
                                                contentCanvas.Children.Add(textBlock1);
                                                Canvas.SetLeft(textBlock1, imageMarginX);
                                                Canvas.SetTop(textBlock1, actualHeight + imageLineHeight - fontSize);
                                                actualHeight += imageLineHeight;

                                                if (isFirstLine)
                                                {
                                                    isFirstLine = false;
                                                    imageLineHeight = lineSpacing;
                                                }

                                                // New line started, needs new text textblock
                                                textBlock1 = CreateTextBlock(textMaxWidth, fontSize, fontFamily);
                                            }
                                            else
                                            {
                                                break_ = true;
                                                break;
                                            }
                                        }
                                    }

                                    // Content ends on newline
                                    if (i + 1 < paragraphs.Length)
                                    {
                                        lineHeight = textBlock1.ActualHeight;

                                        // lineHeight must not be under the lineheight defined 
                                        if (imageLineHeight > lineHeight)
                                        {
                                            lineHeight = imageLineHeight;
                                        }

                                        if (actualHeight + lineHeight <= maxTextHeight)
                                        {
                                            if (!string.IsNullOrWhiteSpace(textBlock1.Text))
                                            {
                                                contentCanvas.Children.Add(textBlock1);
                                                Canvas.SetLeft(textBlock1, imageMarginX);
                                                Canvas.SetTop(textBlock1, actualHeight + imageLineHeight - fontSize);
                                                actualHeight += imageLineHeight;

                                                if (isFirstLine)
                                                {
                                                    isFirstLine = false;
                                                    imageLineHeight = lineSpacing;
                                                }

                                                // New line started, needs new text textblock
                                                textBlock1 = CreateTextBlock(textMaxWidth, fontSize, fontFamily);
                                            }
                                        }
                                        else
                                        {
                                            break_ = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // A blank paragraph first flushes text left over from earlier,
                                    // such as the tail of the last paragraph when the loop
                                    // repeats.
                                    if (!string.IsNullOrEmpty(textBlock1.Text))
                                    {
                                        lineHeight = textBlock1.ActualHeight;

                                        // lineHeight must not be under the lineheight defined 
                                        if (imageLineHeight > lineHeight)
                                        {
                                            lineHeight = imageLineHeight;
                                        }

                                        if (actualHeight + lineHeight <= maxTextHeight)
                                        {
                                            if (!string.IsNullOrWhiteSpace(textBlock1.Text))
                                            {
                                                contentCanvas.Children.Add(textBlock1);
                                                Canvas.SetLeft(textBlock1, imageMarginX);
                                                Canvas.SetTop(textBlock1, actualHeight + imageLineHeight - fontSize);
                                                actualHeight += imageLineHeight;
                                                if (isFirstLine)
                                                {
                                                    isFirstLine = false;
                                                    imageLineHeight = lineSpacing;
                                                }
                                                // New line started, needs new text textblock
                                                textBlock1 = CreateTextBlock(textMaxWidth, fontSize, fontFamily);
                                            }
                                        }
                                        else
                                        {
                                            break_ = true;
                                            break;
                                        }
                                    }

                                    // Text ends on whitespace (or return), IF this was newline, we could go here
                                    if (i + 1 < paragraphs.Length)
                                    {
                                        actualHeight += imageLineHeight;

                                        if (isFirstLine)
                                        {
                                            isFirstLine = false;
                                            imageLineHeight = lineSpacing;
                                        }

                                        if (actualHeight >= maxTextHeight)
                                        {
                                            break_ = true;
                                        }
                                    }
                                }
                                if (break_)
                                {
                                    break;
                                }
                            }
                        } while (!break_);
                    }
                }

                // The bitmap takes the canvas size, maxWidth by maxHeight, and only the placed
                // blocks are drawn, so text cut off at the bottom never appears.
                imageBitmap = new WriteableBitmap(contentCanvas, null);
            }
            return imageBitmap;
        }

        /// <summary>
        /// Shortens the text of the textblock so that it fits into the given height.
        /// </summary>
        private static bool FitText(TextBlock textBlock, string text, string appendix, double maxHeight)
        {
            // Returns true when the full text fits the height unchanged; otherwise the block is
            // left holding the longest prefix found, plus the appendix, that fits, and false is
            // returned.
            textBlock.Text = text;

            if (textBlock.ActualHeight > maxHeight)
            {
                DoFitText(textBlock, text, appendix, maxHeight, text.Length, text.Length);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Binary search over the cut position: each call halves the step, rounding up, and moves
        /// the cut back if the text is too tall or forward if it fits. Example for 100 characters:
        /// 100 too tall, then 50 fits, then 75, and so on. Once the step reaches 1 it moves back
        /// one character at a time until the text fits, then stops.
        /// </summary>
        private static void DoFitText(TextBlock textBlock, string text, string appendix, double maxHeight, int cutPos, int blockSize)
        {
            // The cut can move forward past the end, so it is clamped before Substring.
            if (cutPos > text.Length) cutPos = text.Length;
            textBlock.Text = text.Substring(0, cutPos) + appendix;

            int nextBlockSize = (blockSize + 1) / 2;

            if (textBlock.ActualHeight > maxHeight)
            {
                // too big
                DoFitText(textBlock, text, appendix, maxHeight, cutPos - nextBlockSize, nextBlockSize);
            }
            else
            {
                if (nextBlockSize > 1) DoFitText(textBlock, text, appendix, maxHeight, cutPos + nextBlockSize, nextBlockSize);
            }
        }
        
        /// <summary>
        /// Blocks do not wrap, so ActualWidth grows with the text and the layout loops can measure
        /// one line at a time. BlockLineHeight with LineHeight set to 1.1 times the font size gives
        /// every line the same height, whatever glyphs it contains.
        /// </summary>
        private static TextBlock CreateTextBlock(double width, double fontSize, FontFamily fontFamily)
        {
            return new TextBlock
            {
                FontSize = fontSize,
                FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection),
                LineHeight = fontSize * 1.1,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                FontFamily = fontFamily,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Colors.White),
                TextWrapping = TextWrapping.NoWrap,
                Width = width
            };
        }
    }
}
