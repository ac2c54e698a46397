/*
 * Wraps a WPF BitmapSource so that it can be rebuilt from a BitmapInfo value, such as one read
 * from a Base64 string through BitmapInfo's TypeConverter. Each build first calls BeginInit. It
 * then creates or stores the inner bitmap, captures that bitmap's pixels into m_bitmapInfo with
 * SetBytes, takes over its native handle with InitWicInfo, and finally calls EndInit. These steps
 * reach non-public BitmapSource members by reflection. The clone and freeze overrides share the
 * source's fields instead of reading the pixels again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageConvertor
{
    public class EmbeddedBitmapSource : BitmapSource
    {
		public BitmapSource m_bitmap;
		public BitmapInfo m_bitmapInfo;
		IList<Color> m_colors;

		public EmbeddedBitmapSource()
		{
			// This sets the base class's non-public _useVirtuals flag on every instance, including
			// those made by CreateInstanceCore; if the field is absent, GetField returns null and
			// SetValue throws.
			var field=typeof(BitmapSource).GetField("_useVirtuals", BindingFlags.NonPublic | BindingFlags.Instance);
			field.SetValue(this, true);
		}

        public EmbeddedBitmapSource(BitmapSource source)
            : this()
		{

			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			BeginInit();
			m_bitmap = source;
			SetBytes();
			InitWicInfo(m_bitmap);
			EndInit();
		}

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public List<string> Colors {
            set {
				if (value == null)
				{
					m_colors = null;
				}
				else {
					// Each string is parsed by ColorConverter; because ToList finishes before the
					// assignment, an unparsable entry throws and leaves the earlier colors in
					// place.
					m_colors = value.Select(obj => (Color)ColorConverter.ConvertFromString(obj)).ToList();
				}
            }

        } 

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public BitmapInfo BitmapInfo {
			get
			{
                // Colors set separately replace whatever palette the last build stored.
                if (m_colors != null) {
                    m_bitmapInfo.Palette = new BitmapPalette(m_colors);
                }
				return m_bitmapInfo;
			}

			set
			{
				BeginInit();
				m_bitmapInfo = value;
				// A zero width is derived from the stride: a 12-byte stride at Bgr32 (32 bits)
				// gives 12 * 8 / 32 = 3 pixels.
				if (m_bitmapInfo.PixelWidth == 0)
				{
					m_bitmapInfo.PixelWidth = m_bitmapInfo.RawStride * 8 / m_bitmapInfo.Format.BitsPerPixel;
				}

                // A palette in the value wins and is remembered in m_colors; otherwise colors set
                // earlier through Colors supply it.
                if (m_bitmapInfo.Palette!=null)
                    m_colors = m_bitmapInfo.Palette.Colors;
                else if (m_colors != null)
                    m_bitmapInfo.Palette = new BitmapPalette(m_colors);


                m_bitmap = BitmapSource.Create(m_bitmapInfo.PixelWidth, m_bitmapInfo.PixelHeight,
					m_bitmapInfo.DpiX, m_bitmapInfo.DpiY,
					m_bitmapInfo.Format, m_bitmapInfo.Palette,
					m_bitmapInfo.Bytes, m_bitmapInfo.RawStride);
				// SetBytes replaces m_bitmapInfo with values read back from the created bitmap, so
				// the stored stride becomes the tight, width-based one.
				SetBytes();
				InitWicInfo(m_bitmap);

				EndInit();
			}
		}

		void SetBytes()
		{
			var w = m_bitmap.PixelWidth;
			var h = m_bitmap.PixelHeight;
			// Rows are packed with no padding: 10 pixels at 24 bits give (240 + 7) / 8 = 30 bytes,
			// and 5 pixels at 1 bit give 1 byte.
			var stride = (w * m_bitmap.Format.BitsPerPixel + 7) / 8;

			var pixels = new byte[stride * h];
			m_bitmap.CopyPixels(pixels, stride, 0);

			m_bitmapInfo=new BitmapInfo();
			m_bitmapInfo.PixelWidth = m_bitmap.PixelWidth;
			m_bitmapInfo.PixelHeight = m_bitmap.PixelHeight;
			m_bitmapInfo.Palette = m_bitmap.Palette;
			m_bitmapInfo.Format = m_bitmap.Format;
			m_bitmapInfo.DpiX = m_bitmap.DpiX;
			m_bitmapInfo.DpiY = m_bitmap.DpiY;
			m_bitmapInfo.RawStride = stride;
			m_bitmapInfo.Bytes= pixels;
		}

		void BeginInit()
		{
			var field = typeof(BitmapSource).GetField("_bitmapInit", BindingFlags.NonPublic | BindingFlags.Instance);
			var method = field.FieldType.GetMethod("BeginInit", BindingFlags.Public | BindingFlags.Instance);
			method.Invoke(field.GetValue(this), null);
		}

		void EndInit()
		{
			var field = typeof(BitmapSource).GetField("_bitmapInit", BindingFlags.NonPublic | BindingFlags.Instance);
			var method = field.FieldType.GetMethod("EndInit", BindingFlags.Public | BindingFlags.Instance);
			method.Invoke(field.GetValue(this), null);
		}

		void InitWicInfo(BitmapSource source)
		{
			// The WicSourceHandle value is read from the source and set on this object, so both
			// then hold the same handle.
			var property = typeof(BitmapSource).GetProperty("WicSourceHandle", BindingFlags.NonPublic | BindingFlags.Instance);
			var getter = property.GetGetMethod(true);
			var setter = property.GetSetMethod(true);
			var value = getter.Invoke(source, null);
			setter.Invoke(this, new object[] { value });
		}

		void CopyFrom(EmbeddedBitmapSource source)
		{
			BeginInit();
			// Fields are shared by reference, so the copy and the source use the same inner bitmap
			// and pixel array.
			m_bitmap = source.m_bitmap;
			m_bitmapInfo = source.m_bitmapInfo;
			m_colors = source.m_colors;
			InitWicInfo(m_bitmap);
			EndInit();
		}

		protected override void CloneCore(Freezable sourceFreezable)
		{
			CopyFrom((EmbeddedBitmapSource)sourceFreezable);
		}

		protected override void CloneCurrentValueCore(Freezable sourceFreezable)
		{
			CopyFrom((EmbeddedBitmapSource)sourceFreezable);
		}

		protected override void GetAsFrozenCore(Freezable sourceFreezable)
		{
			CopyFrom((EmbeddedBitmapSource)sourceFreezable);
		}

		protected override void GetCurrentValueAsFrozenCore(Freezable sourceFreezable)
		{
			CopyFrom((EmbeddedBitmapSource)sourceFreezable);
		}

		protected override Freezable CreateInstanceCore()
		{
			return new EmbeddedBitmapSource();
		}
    }
}
