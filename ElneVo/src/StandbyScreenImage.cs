/*
 * Packs 32-bit ARGB bitmaps into row-padded frame bytes at one or four bits per pixel, and groups
 * such frames into sets. StandbyScreenImage does the packing once, in its constructor, and exposes
 * the bytes as FrameData. An image set accepts only frames of its own bit depth and of the first
 * frame's size, and sums their heights. The app-graphic subclass adds Minimized frames to the same
 * list; these keep their own height but must share one width with the normal frames, whichever
 * kind is added first.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace ElneVo
{
	public class StandbyScreenImage
	{
		public uint Width { get; private set; }
		public uint Height { get; private set; }
		public BitDepth Bpp { get; private set; }

		/// <summary>
		/// The key is the count of bytes written, bpl times Height; the value is the stream's
		/// backing array from GetBuffer, so readers should take the key as the valid length rather
		/// than the array length.
		/// </summary>
		internal KeyValuePair<long, byte[]> FrameData { get; private set; }

		public StandbyScreenImage(BitDepth bitDepth, WriteableBitmap image)
		{
			this.Width = (uint) image.PixelWidth;
			this.Height = (uint) image.PixelHeight;
			this.Bpp = bitDepth;

			// total bits per pixel
			int bits = 0;
			if (this.Bpp == BitDepth.Depth3BPP)
			{
				bits = 4; // one bit for CSR mode, three bits for data
			}
			else 
			{
				bits = 1;
			}

			// total bytes per line with 32-bit alignment
			int bpl = (((int)this.Width * bits + 31) & ~31) >> 3;
			using (MemoryStream frameDataStream = new MemoryStream(bpl * (int) this.Height))
			{
				BinaryWriter writer = new BinaryWriter(frameDataStream);
				int shift = 0;
				int pixel = 0;
				byte r = 0x00, g = 0x00, b = 0x00, a = 0x00;
				int data = 0;
				int ppb = 8 / bits;
				byte qval = 0x00;
				for (int row = 0; row < image.PixelHeight; row++)
				{
					int index = 0;
					qval = 0x00;
					// Runs over every slot of the padded row, not just PixelWidth, so padding
					// slots past the image edge stay zero but still fill out the bpl bytes.
					for (index = 0; index < (bpl * ppb); index++)
					{
						if (index < image.PixelWidth)
						{
							pixel = image.Pixels[image.PixelWidth * row + index];
							a = (byte)((pixel >> 24) & 0xff);
							r = (byte)((pixel >> 16) & 0xff);
							g = (byte)((pixel >> 8) & 0xff);
							b = (byte)(pixel & 0xff);
							data = 0;
							if (this.Bpp == BitDepth.Depth3BPP)
							{ 
								if ((a < 128)) 
								{
									// pixels with less than 50% opacity get only the control bit
									// set at MSB of the 4-bit value
									data = 0x8; 
								} 
								else
								{
									// for pixels with 50% or more opacity, we quantize them to 3-bit color
									data = StandbyScreen.QuantizePixel(a, r, g, b, this.Bpp, 127);
								}
							}
							else
							{
								data = StandbyScreen.QuantizePixel(a, r, g, b, this.Bpp, 127);
							}

							// Places the first pixel of each byte at the most significant end: at
							// 4 bits, slots 0 and 1 shift by 4 and 0; at 1 bit, slots 0 to 7 shift
							// by 7 down to 0.
							shift = 8 - bits - (((index % ppb)) * bits);
							qval |= (byte) (data << shift);
						}

						// A byte is written once its last slot is handled; since the row length
						// bpl*ppb is a multiple of ppb, every row ends on a written byte and qval
						// never carries into the next row.
						if (index % ppb == ppb-1)
						{
							writer.Write(qval);
							qval = 0x00;
						}
					}
				}
				writer.Flush();

				this.FrameData = new KeyValuePair<long, byte[]>(frameDataStream.Length, frameDataStream.GetBuffer());
			}
		}
	}

	public class StandbyScreenImageSet
	{
		public uint Width { get; private set; }
		public uint Height { get; private set; }
		public BitDepth Bpp { get; private set; }
		public int FrameCount { get; private set; }

		/// <summary>
		/// TotalHeight sums the heights of every frame added, normal or minimized, while TotalWidth
		/// is just the last frame's width, which the width checks keep equal for all frames.
		/// </summary>
		internal uint TotalWidth { get; set; }
		internal uint TotalHeight { get; set; }
		internal List<KeyValuePair<FrameType, StandbyScreenImage>> Frames { get; private set; }

		public StandbyScreenImageSet(BitDepth bitDepth)
		{
			this.TotalWidth = 0;
			this.TotalHeight = 0;
			this.Width = 0;
			this.Height = 0;
			this.Bpp = bitDepth;
			this.Frames = new List<KeyValuePair<FrameType, StandbyScreenImage>>();
		}
		public StandbyScreenImageSet(BitDepth bitDepth, StandbyScreenImage frame)
		{
			this.TotalWidth = 0;
			this.TotalHeight = 0;
			this.Width = 0;
			this.Height = 0;
			this.Bpp = bitDepth;
			this.Frames = new List<KeyValuePair<FrameType, StandbyScreenImage>>();
			this.AddFrame(frame);
		}
		public StandbyScreenImageSet(BitDepth bitDepth, WriteableBitmap frame)
		{
			this.TotalWidth = 0;
			this.TotalHeight = 0;
			this.Width = 0;
			this.Height = 0;
			this.Bpp = bitDepth;
			this.Frames = new List<KeyValuePair<FrameType, StandbyScreenImage>>();
			this.AddFrame(frame);
		}

		public virtual void AddFrame(StandbyScreenImage frame)
		{
			if (frame.Bpp != this.Bpp)
			{
				throw new StandbyScreenException("All frames must have same bit depth");
			}
			if (this.FrameCount == 0)
			{
				this.Width = frame.Width;
				this.Height = frame.Height;
			}
			else if (frame.Width != this.Width || frame.Height != this.Height)
			{
				throw new StandbyScreenException("All frames must have same dimensions");
			}
			this.Frames.Add(new KeyValuePair<FrameType, StandbyScreenImage>(FrameType.Normal, frame));
			this.TotalWidth = frame.Width;
			this.TotalHeight += frame.Height;
			this.FrameCount++;
		}
		public virtual void AddFrame(WriteableBitmap frame)
		{
			this.AddFrame(new StandbyScreenImage(this.Bpp, frame));
		}
		internal enum FrameType
		{
			Normal,
			Minimized,
		}
	}

	public class StandbyScreenAppGraphicSet : StandbyScreenImageSet
	{
		public uint MinimizedWidth { get; private set; }
		public uint MinimizedHeight { get; private set; }
		public int MinimizedFrameCount { get; private set; }

		public StandbyScreenAppGraphicSet(BitDepth bitDepth) : base(bitDepth)
		{
			this.MinimizedWidth = 0;
			this.MinimizedHeight = 0;
			this.MinimizedFrameCount = 0;
		}

		public void AddMinimizedFrame(StandbyScreenImage frame)
		{
			if (frame.Bpp != this.Bpp)
			{
				throw new StandbyScreenException("All frames must have same bit depth");
			}
			if (this.MinimizedFrameCount == 0)
			{
				this.MinimizedWidth = frame.Width;
				this.MinimizedHeight = frame.Height;
			}
			else if (frame.Width != this.MinimizedWidth || frame.Height != this.MinimizedHeight)
			{
				throw new StandbyScreenException("All minimized frames must have same dimensions");
			}
			// Together with the check in the AddFrame override, this keeps one width across both
			// kinds of frame whichever is added first; heights may still differ between the kinds.
			if (this.FrameCount > 0 && frame.Width != this.Width)
			{
				throw new StandbyScreenException("All frames must have same width");
			}
			this.Frames.Add(new KeyValuePair<FrameType, StandbyScreenImage>(FrameType.Minimized, frame));
			this.TotalWidth = frame.Width;
			this.TotalHeight += frame.Height;
			this.MinimizedFrameCount++;
		}
		public void AddMinimizedFrame(WriteableBitmap frame)
		{
			this.AddMinimizedFrame(new StandbyScreenImage(this.Bpp, frame));
		}

		public override void AddFrame(StandbyScreenImage frame)
		{
			if (this.MinimizedFrameCount > 0 && frame.Width != this.MinimizedWidth)
			{
				throw new StandbyScreenException("Normal frames must have same width as minimized frames");
			}
			base.AddFrame(frame);
		}
		public override void AddFrame(WriteableBitmap frame)
		{
			this.AddFrame(new StandbyScreenImage(this.Bpp, frame));
		}
	}
}
