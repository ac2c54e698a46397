/*
 * Holds a bitmap's size, resolution, pixel format, palette and raw pixel rows as plain
 * serializable fields, and turns the whole struct into a Base64 string and back through a
 * TypeConverter. Going to a string runs BinaryFormatter over the boxed struct. Coming back decodes
 * the Base64 and deserializes with a binder that falls back to this assembly's BitmapInfo when the
 * recorded type name does not resolve.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageConvertor {

	[Serializable]
	[TypeConverter(typeof(BitmapInfoConverter))]
	public struct BitmapInfo {

		int 		m_width;
		int 		m_height;

		double 		m_dpiX;
		double 		m_dpiY;

		/// <summary>
		/// The pixel format is kept as its string form so the struct holds only plain data; Format
		/// parses it back on each read.
		/// </summary>
		string 		m_format;

		// color
		List<Color> 	m_colors;
		int 			m_stride;															//	(width*bitcount+7)/8
		byte[] 			m_bytes;															//	data

		public int PixelWidth {
			get	{ return m_width; }
			set	{ m_width = value; }
		}

		public int PixelHeight {
			get	{ return m_height; }
			set	{ m_height = value; }
		}

		public double DpiX {
			get	{ return m_dpiX; }
			set	{ m_dpiX = value; }
		}

		public double DpiY {
			get	{ return m_dpiY; }
			set	{ m_dpiY = value; }
		}

		public PixelFormat Format {
			get	{
				var converter = new PixelFormatConverter();
				// An unset or empty format reads as Bgr32, so a default BitmapInfo still reports a
				// usable format.
				if (m_format == null || m_format == string.Empty)
					return PixelFormats.Bgr32;
				return (PixelFormat)converter.ConvertFrom(m_format);
			}
			set	{ m_format = value.ToString();}
		}

		public BitmapPalette Palette {

            // A new BitmapPalette is built from the stored colors on every read; null colors mean
            // no palette.
            get{ 
				BitmapPalette palette=null;
				if (m_colors!=null){
					palette = new BitmapPalette(m_colors);
				}
				return palette;
			}
			set{
				if (value ==null){ 
					m_colors = null;
				}else{
					// Only the palette's Color values are kept, copied into a List.
					m_colors = new List<Color>(value.Colors);
				}
            }
		}

		public int RawStride {
			get	{ return m_stride; }
			set	{ m_stride = value; }
		}

		public byte[] Bytes	{
			get	{ return m_bytes; }
			set	{ m_bytes = value; }
		}
	}

	class BitmapInfoConverter : TypeConverter
	{
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				return true;
			}

			return base.CanConvertTo(context, destinationType);
		}

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// The string must be Base64 of a BinaryFormatter stream holding a BitmapInfo;
			// otherwise the decode, the deserialize or the cast throws.
			var bytes = Convert.FromBase64String((string)value);
			var mem = new MemoryStream(bytes);
            return (BitmapInfo)new BinaryFormatter() { Binder = new BitmapInfoBinder() }.Deserialize(mem);
		}

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				var mem = new MemoryStream();
				var fmt = new BinaryFormatter();
				// The whole boxed struct is written, pixel bytes included, so the string grows
				// with the image size.
				fmt.Serialize(mem, value);
				return Convert.ToBase64String(mem.ToArray());
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
		
	}

	sealed class BitmapInfoBinder : SerializationBinder
	{
        public override Type BindToType(string assemblyName, string typeName)
		{
			Type typeToDeserialize = Type.GetType(String.Format("{0}, {1}",
				typeName, assemblyName));
			if (typeToDeserialize != null)
				return typeToDeserialize;
			// Any name that cannot be resolved is mapped to BitmapInfo in the running assembly, so
			// streams written under another assembly identity still load.
			assemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName;

			typeToDeserialize = Type.GetType(String.Format("{0}, {1}",
				"ImageConvertor.BitmapInfo", assemblyName));
			return typeToDeserialize;
		}
	}
}
