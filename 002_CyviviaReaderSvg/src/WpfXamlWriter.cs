/*
 * Turns a WPF object tree into indented XAML text and returns it as a string. Format is the entry
 * point: it sets the thread culture to invariant, builds a name map from the settings, writes
 * optional wrapper elements and a comment, then walks the tree through WriteObjectCore.
 * WriteObjectCore uses the markup-object properties to write each object. Images, image drawings,
 * bitmap images and 3D meshes go through their own writers. Solid brushes and pens that are used
 * often enough can become shared keyed resources. WriteResources assigns their keys from counts
 * passed to SetResourceUsageCounts, and those keys stay on the instance across calls until
 * ResetResources clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Windows.Markup.Primitives;
using Cyvivia.Common.ReaderSvg;

/// <summary>
/// Holds state that outlasts one Format call: indentation, cached reflection lookups, the
/// content-property cache and the resource keys. Reusing one instance carries that state into later
/// output.
/// </summary>
internal class WpfXamlWriter : IFormatter {
	/// <summary>
	/// Current indentation in spaces. It starts at StartIndent and moves by IndentStep. Nested
	/// writers raise it around child output and lower it afterwards, and DecreaseIndent stops it at
	/// zero.
	/// </summary>
	private int currentIndent;
	/// <summary>
	/// Cached reflection handles used by GetPathGeometryData and GetStreamGeometryData. If the
	/// lookup returns null the field stays null, so the lookup is tried again on every later call.
	/// </summary>
	private System.Reflection.MethodInfo pathGeometryConvertToString;
	private System.Reflection.MethodInfo streamGeometryConvertToString;
	private const string PresentationOptionsNamespace = "xmlns:PresentationOptions=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation/options\"";
	/// <summary>
	/// Map from object to its registered name, built fresh by each Format call from
	/// settings.NamedObjects. It is null when names are not written, so every caller checks for
	/// null before calling GetElementName.
	/// </summary>
	protected System.Collections.Generic.Dictionary<object, string> elementNames;
	/// <summary>
	/// Content-property name cached per runtime type. An empty string means the type has no
	/// ContentPropertyAttribute, and no property name in the loop is expected to match it.
	/// </summary>
	private System.Collections.Generic.Dictionary<Type, string> contentPropertyNames = new Dictionary<Type, string>();
	/// <summary>
	/// Usage counts supplied by SetResourceUsageCounts. WriteResources compares them with
	/// ResourcesCountLimit to decide which pens and colors get resource keys.
	/// </summary>
	private Dictionary<Pen, int> penUsageCounts;
	private Dictionary<Color, int> colorUsageCounts;
	/// <summary>
	/// Resource keys handed out so far. They stay set across Format calls until ResetResources, so
	/// later output can still refer to keys defined earlier.
	/// </summary>
	private Dictionary<Color, string> brushResourceKeys;
	private Dictionary<Pen, string> penResourceKeys;
	/// <summary>
	/// Next numeric suffix for generated brush and pen keys. Each counter starts at its configured
	/// start index when its key map is first created.
	/// </summary>
	private int nextBrushIndex;
	private int nextPenIndex;
	/// <summary>
	/// Counter for generated image URIs. Format resets it to zero, and each image without a
	/// resolvable source takes the next value.
	/// </summary>
	protected int imageIndex;
	/// <summary>
	/// True while either WidthOverride or HeightOverride is non-null. It turns on replacing Width
	/// and Height values for the first MaxDepth objects written.
	/// </summary>
	private bool hasSizeOverride;
	private string widthOverride;
	private string heightOverride;
	/// <summary>
	/// Number of objects, counted in write order from the root, whose Width and Height are replaced
	/// by the overrides.
	/// </summary>
	public int MaxDepth;
	/// <summary>
	/// Countdown from MaxDepth. WriteObjectCore lowers it by one after writing each object's
	/// attributes.
	/// </summary>
	private int remainingOverrideDepth;
	/// <summary>
	/// When false, a frozen Freezable triggers a PresentationOptions:Freeze attribute in the
	/// output.
	/// </summary>
	protected bool AllowFreeze;
	private bool writeResourceDefinitions;
	/// <summary>
	/// Set by Format and cleared by the first object WriteObjectCore writes, so only that object
	/// can receive the root x:Key.
	/// </summary>
	private bool isRootObject;
	/// <summary>
	/// Guards the Freeze attribute, so within one Format call at most one element receives it.
	/// </summary>
	private bool freezeNamespaceWritten;
	private IResourceXamlWriterSettings resourceSettings;
	protected WpfXamlWriterSettings settings;
	/// <summary>
	/// Table from packed ARGB value to color name, filled on first use by EnsureColorNames.
	/// </summary>
	private Dictionary<uint, string> colorNames;
	/// <summary>
	/// Setting either size override turns the override on. Clearing it turns the override off only
	/// when the other override is already null.
	/// </summary>
	public string WidthOverride { get { return widthOverride; } set { if (value != null) hasSizeOverride = true; else if (heightOverride == null) hasSizeOverride = false; widthOverride = value; } }
	public string HeightOverride { get { return heightOverride; } set { if (value != null) hasSizeOverride = true; else if (widthOverride == null) hasSizeOverride = false; heightOverride = value; } }
	public IResourceXamlWriterSettings ResourceSettings { get { return resourceSettings; } set { resourceSettings = value; } }
	public WpfXamlWriterSettings Settings { get { return settings; } }
	/// <summary>
	/// The writer keeps a reference to the settings object, so later changes to that object affect
	/// later Format calls.
	/// </summary>
	public WpfXamlWriter (WpfXamlWriterSettings writerSettings) {
		currentIndent = writerSettings.StartIndent;
		settings = writerSettings;
	}
	public WpfXamlWriter (WpfXamlWriterSettings writerSettings, IResourceXamlWriterSettings resourceWriterSettings) : this (writerSettings) {
		resourceSettings = resourceWriterSettings;
	}
	/// <summary>
	/// Must be called before Format for any resource keys to exist. Without it both count maps are
	/// null, and WriteResources and TryWriteBrushResource produce nothing. writeDefinitions decides
	/// whether the keyed SolidColorBrush and Pen elements are written out.
	/// </summary>
	public void SetResourceUsageCounts (Dictionary<Color, int> colorCounts, Dictionary<Pen, int> penCounts, bool writeDefinitions) {
		penUsageCounts = penCounts;
		colorUsageCounts = colorCounts;
		writeResourceDefinitions = writeDefinitions;
	}
	/// <summary>
	/// Returns the whole XAML string for value. The thread culture is switched to invariant for the
	/// duration, so numbers written through plain ToString and Format use '.' as the decimal point.
	/// The previous culture is restored even when writing throws.
	/// </summary>
	public string Format (object value) {
		CultureInfo previousCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
		System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
		imageIndex = 0;
		isRootObject = true;
		freezeNamespaceWritten = false;
		// The countdown is armed only when the runtime type's name is not SilverlightXamlWriter.
		// Otherwise remainingOverrideDepth keeps its earlier value, zero by default, and no Width
		// or Height is replaced.
		if (hasSizeOverride && GetType ().Name != "SilverlightXamlWriter")
			remainingOverrideDepth = MaxDepth;
		StringBuilder builder = new StringBuilder ();
		try {
			// Reverses NamedObjects into an object-to-name map. If one object appears under
			// several names, only the first name met while enumerating the keys is kept. Null
			// objects are skipped.
			if (settings.WriteElementNames && settings.NamedObjects != null) {
				elementNames = new Dictionary<object, string> ();
				Dictionary<string, object> namedObjects = settings.NamedObjects;
				foreach (string name in namedObjects.Keys) {
					object namedObject = namedObjects[name];
					if (namedObject != null && !elementNames.ContainsKey (namedObject))
						elementNames.Add (namedObject, name);
				}
			}
			else
				elementNames = null;
			string comment;
			// A start comment is emitted as its own line. Text that does not already begin with
			// "<!--" is wrapped in comment markers, so "made by tool" becomes "<!-- made by tool
			// -->".
			if (settings.StartComment != "") {
				if (!settings.StartComment.StartsWith ("<!--"))
					comment = "<!-- " + settings.StartComment + " -->";
				else
					comment = settings.StartComment;
				builder.Append (comment);
				builder.Append (Environment.NewLine);
			}
			// With no RootObject setting, or one equal to the value's type name, the value itself
			// is the root: it gets the namespace declaration and writes the resources.
			if (string.IsNullOrEmpty (settings.RootObject) || settings.RootObject == value.GetType ().Name)
				WriteRootObject (value, builder, true);
			else {
				// Otherwise RootObject lists wrapper elements separated by ';'. For example,
				// "Window; Grid" opens <Window xmlns...> and then <Grid>, writes value inside, and
				// closes </Grid> then </Window>. Blank entries are skipped.
				string[] rootElements = settings.RootObject.Split (new char[] {';'});
				for (int index = 0; index < rootElements.Length; index++) {
					string rootElement = rootElements[index].Trim ();
					if (!(rootElement == "")) {
						builder.AppendFormat ("{0}<{1}", Indent, rootElement);
						// Only the outermost wrapper carries the XAML namespace declaration.
						if (index == 0 && !string.IsNullOrEmpty (settings.XamlNamespace)) {
							builder.Append (' ').Append (settings.XamlNamespace);
						}
						builder.Append ('>');
						builder.Append (Environment.NewLine);
						IncreaseIndent ();
						// Resources go inside the outermost wrapper, before the value is written.
						// This ensures the brush and pen keys already exist when the value's
						// attributes refer to them.
						if (index == 0)
							WriteResources (rootElement, builder);
					}
				}
				WriteRootObject (value, builder, false);
				// Closes the wrappers in reverse order, lowering the indent first, so each closing
				// tag lines up with its opening tag.
				for (int index = rootElements.Length - 1; index >= 0; index--) {
					string rootElement = rootElements[index].Trim ();
					if (!(rootElement == "")) {
						DecreaseIndent ();
						builder.AppendFormat ("{0}</{1}>", Indent, rootElement);
						if (index < rootElements.Length)
							builder.Append (Environment.NewLine);
					}
				}
			}
		}
		finally {
			System.Threading.Thread.CurrentThread.CurrentCulture = previousCulture;
		}
		return builder.ToString ();
	}
	/// <summary>
	/// Drops the assigned brush and pen keys and resets both counters, so the next WriteResources
	/// call starts numbering again from the configured start indices. The usage counts are left
	/// unchanged.
	/// </summary>
	public void ResetResources () {
		brushResourceKeys = null;
		penResourceKeys = null;
		nextBrushIndex = 0;
		nextPenIndex = 0;
	}
	/// <summary>
	/// Assigns keys to every color and pen whose usage count reaches ResourcesCountLimit, then, if
	/// definitions are enabled, writes them as SolidColorBrush and Pen elements. Keys already
	/// assigned are kept, so repeated calls only add new ones.
	/// </summary>
	public void WriteResources (string elementName, StringBuilder builder) {
		// A missing resource configuration or a non-positive limit turns resource keys off
		// entirely.
		if (resourceSettings == null || resourceSettings.ResourcesCountLimit <= 0)
			return;
		// The definitions are wrapped in a <Name.Resources> property element. A ResourceDictionary
		// root is the exception, since it holds the entries directly.
		if (writeResourceDefinitions && elementName != "ResourceDictionary") {
			builder.AppendFormat ("{0}<{1}.Resources>{2}", Indent, elementName, Environment.NewLine);
			IncreaseIndent ();
		}
		string keySuffix = null;
		string resourceKey = null;
		string brushKey = null;
		if (colorUsageCounts != null && colorUsageCounts.Count > 0) {
			if (brushResourceKeys == null) {
				brushResourceKeys = new Dictionary<Color, string> ();
				nextBrushIndex = resourceSettings.ResourcesBrushStartIndex;
			}
			foreach (Color color in colorUsageCounts.Keys) {
				// A color gets a key only once it reaches the limit. For example, with a limit of
				// 3, a color used three times is keyed and one used twice is written inline.
				if (!brushResourceKeys.ContainsKey (color) && colorUsageCounts[color] >= resourceSettings.ResourcesCountLimit) {
					// With UseColorNames a known color is keyed by its name. Any other color takes
					// the next number as its suffix, and the number advances only in that case.
					if (settings.UseColorNames)
						keySuffix = GetKnownColorName (color);
					else
						keySuffix = null;
					if (keySuffix == null) {
						keySuffix = nextBrushIndex.ToString ();
						nextBrushIndex++;
					}
					resourceKey = string.Format (resourceSettings.ResourcesSolidColorBrushKeyFormatString, keySuffix);
					// An optional callback may replace the generated key. It receives a new brush
					// of that color together with the proposed key.
					if (resourceSettings.ResolveResourceKey != null)
						resourceKey = resourceSettings.ResolveResourceKey (new SolidColorBrush (color), resourceKey);
					brushResourceKeys.Add (color, resourceKey);
				}
			}
		}
		// Definitions are sorted by key as strings. With numeric suffixes this puts key 10 before
		// key 2.
		if (writeResourceDefinitions && brushResourceKeys != null) {
			foreach (KeyValuePair<Color, string> brushEntry in brushResourceKeys.OrderBy (entry => entry.Value)) {
				brushKey = brushEntry.Value;
				Color brushColor = brushEntry.Key;
				builder.AppendFormat ("{0}<SolidColorBrush x:Key=\"{1}\" Color=\"{2}\"/>{3}", Indent, brushKey, FormatColor (brushColor), Environment.NewLine);
			}
		}
		if (penUsageCounts != null && penUsageCounts.Count > 0) {
			if (penResourceKeys == null) {
				penResourceKeys = new Dictionary<Pen, string> ();
				nextPenIndex = resourceSettings.ResourcesPenStartIndex;
			}
			foreach (Pen pen in penUsageCounts.Keys) {
				// Pen keys always use the numeric counter. Pen objects are matched as dictionary
				// keys, so only pen instances that compare equal share a key.
				if (!penResourceKeys.ContainsKey (pen) && penUsageCounts[pen] >= resourceSettings.ResourcesCountLimit) {
					resourceKey = string.Format (resourceSettings.ResourcesPenKeyFormatString, nextPenIndex);
					if (resourceSettings.ResolveResourceKey != null)
						resourceKey = resourceSettings.ResolveResourceKey (pen, resourceKey);
					penResourceKeys.Add (pen, resourceKey);
					nextPenIndex++;
				}
			}
			if (writeResourceDefinitions && penResourceKeys != null) {
				foreach (KeyValuePair<Pen, string> penEntry in penResourceKeys.OrderBy (entry => entry.Value)) {
					string penKey = penEntry.Value;
					Pen resourcePen = penEntry.Key;
					builder.AppendFormat ("{0}<Pen x:Key=\"{1}\" ", Indent, penKey);
					// Writes each pen property as an attribute, taking the values from its markup
					// object.
					foreach (MarkupProperty penProperty in MarkupWriter.GetMarkupObjectFor (resourcePen).Properties) {
						string propertyName = penProperty.Name;
						object propertyValue = penProperty.Value;
						string attributeValue = null;
						// A solid Brush refers to its brush resource when its color was keyed;
						// otherwise the color is written inline. A Brush that is not a
						// SolidColorBrush falls through to ToString below.
						if (propertyName == "Brush") {
							if (propertyValue is SolidColorBrush) {
								Color brushColor = ((SolidColorBrush) propertyValue).Color;
								if (colorUsageCounts != null && colorUsageCounts[brushColor] >= resourceSettings.ResourcesCountLimit) {
									resourceKey = brushResourceKeys[brushColor];
									attributeValue = string.Format ("{{StaticResource {0}}}", resourceKey);
								}
								else
									attributeValue = FormatColor (brushColor);
							}
						}
						else if (propertyValue is double || propertyValue is float) {
							// Whole numbers are written without decimals, so a Thickness of 2.0
							// becomes "2". Fractional values use FullNumberFormatString.
							if ((propertyValue is double && ((double) propertyValue % 1 == 0)) || (propertyValue is float && ((float) propertyValue % 1 == 0)))
								attributeValue = string.Format ("{0:0}", propertyValue);
							else
								attributeValue = string.Format (CultureInfo.InvariantCulture, settings.FullNumberFormatString, propertyValue);
						}
						if (attributeValue == null)
							attributeValue = propertyValue.ToString ();
						builder.Append (string.Format (CultureInfo.InvariantCulture, " {0}=\"{1}\"", penProperty.Name, attributeValue));
					}
					builder.AppendFormat ("/>{0}", Environment.NewLine);
				}
			}
		}
		// Closes the Resources property element opened at the start, after lowering the indent
		// back.
		if (writeResourceDefinitions && elementName != "ResourceDictionary") {
			DecreaseIndent ();
			builder.AppendFormat ("{0}</{1}.Resources>{2}", Indent, elementName, Environment.NewLine);
		}
	}
	/// <summary>
	/// These three helpers pick the key and isRoot values passed to WriteObjectCore. Only keyed
	/// dictionary entries pass a key.
	/// </summary>
	private void WriteRootObject (object value, StringBuilder builder, bool isRoot) {
		WriteObjectCore (null, value, builder, isRoot);
	}
	private void WriteObject (object value, StringBuilder builder) {
		WriteObjectCore (null, value, builder, false);
	}
	private void WriteKeyedObject (object key, object value, StringBuilder builder) {
		WriteObjectCore (key, value, builder, false);
	}
	/// <summary>
	/// Writes one object as an element. It opens the tag and adds attributes for simple properties
	/// and special cases. Composite, resource, transform and content values are collected into a
	/// separate children buffer, and the element is closed as inline text, self-closing, or with
	/// those children. The method calls itself indirectly through WriteProperty and
	/// WritePropertyValue for nested objects.
	/// </summary>
	protected virtual void WriteObjectCore (object key, object value, StringBuilder builder, bool isRoot) {
		// Bitmap-based images, image drawings, bitmap images and meshes use dedicated writers
		// instead of the markup-object walk. An Image whose source is a DrawingImage goes through
		// the generic path.
		if (value is Image && !(((Image) value).Source is DrawingImage)) {
			WriteImage (value as Image, builder);
			return;
		}
		if (value is ImageDrawing) {
			WriteImageDrawing (value as ImageDrawing, builder);
			return;
		}
		if (value is BitmapImage) {
			WriteBitmapImage (value as BitmapImage, null, builder);
			return;
		}
		if (value is MeshGeometry3D) {
			WriteMeshGeometry ((MeshGeometry3D) value, builder);
			return;
		}
		List<MarkupProperty> compositeProperties = new List<MarkupProperty> ();
		string text;
		// A string value is written as raw text with no element around it.
		text = value as string;
		if (text != null) {
			builder.Append (text);
			return;
		}
		MarkupProperty contentProperty = null;
		string contentPropertyName = null;
		// The element name is the markup object's type name. The two types named
		// EvaluationFirewallViewbox and EvaluationFirewallImage are written as Viewbox and Image.
		MarkupObject markupObject = MarkupWriter.GetMarkupObjectFor (value);
		Type valueType = value.GetType ();
		string elementName = markupObject.ObjectType.Name;
		if (elementName == "EvaluationFirewallViewbox")
			elementName = "Viewbox";
		else if (elementName == "EvaluationFirewallImage")
			elementName = "Image";
		builder.Append (Indent + "<" + elementName);
		string rootKey;
		// The first object written in a Format call may get an x:Key. It uses RootElementKeyValue
		// if set; otherwise the type name plus "1", for example "Canvas1". The resolver callback
		// can change either.
		if (isRootObject) {
			if (settings.IsResourceDictionary || settings.WriteRootObjectResouceKey) {
				if (!string.IsNullOrEmpty (settings.RootElementKeyValue))
					rootKey = settings.RootElementKeyValue;
				else
					rootKey = elementName + "1";
				if (resourceSettings != null && resourceSettings.ResolveResourceKey != null)
					rootKey = resourceSettings.ResolveResourceKey (value, rootKey);
				builder.AppendFormat (" x:Key=\"{0}\"", rootKey);
			}
			isRootObject = false;
		}
		// Dictionary entries written through WriteKeyedObject carry their string key. Keys that
		// are not strings are not written.
		if (key is string && !string.IsNullOrEmpty ((string) key))
			builder.AppendFormat (" x:Key=\"{0}\"", key);
		// Only the first frozen Freezable in a call is marked. The PresentationOptions namespace
		// is declared on that element unless the configured namespace text already contains it.
		if (!AllowFreeze && !freezeNamespaceWritten && value is Freezable && ((Freezable) value).IsFrozen) {
			if (settings.XamlNamespace != "" && settings.XamlNamespace.IndexOf (PresentationOptionsNamespace) == -1)
				builder.Append (' ').Append (PresentationOptionsNamespace);
			builder.Append (" PresentationOptions:Freeze=\"True\"");
			freezeNamespaceWritten = true;
		}
		// The namespace declaration goes only on the element written as root, not on nested
		// objects.
		if (isRoot && !string.IsNullOrEmpty (settings.XamlNamespace)) {
			builder.Append (' ').Append (settings.XamlNamespace);
		}
		bool nameWritten = false;
		bool supportsName;
		string registeredName, namePrefix, frameworkName;
		// A name from the registered map comes first. Types that have a Name property get Name;
		// others get x:Name. FrameworkElements not in the map fall back to their own Name, run
		// through NameFormatString.
		if (settings.WriteElementNames) {
			supportsName = SupportsNameProperty (value);
			if (elementNames != null) {
				registeredName = GetElementName (value);
				if (!string.IsNullOrEmpty (registeredName)) {
					if (supportsName)
						namePrefix = "";
					else
						namePrefix = "x:";
					builder.AppendFormat (" {0}Name=\"{1}\"", namePrefix, registeredName);
					nameWritten = true;
				}
			}
			if (!nameWritten && (value is FrameworkElement)) {
				frameworkName = ((FrameworkElement) value).Name;
				if (!string.IsNullOrEmpty (frameworkName)) {
					if (!string.IsNullOrEmpty (settings.NameFormatString))
						frameworkName = string.Format (settings.NameFormatString, frameworkName);
					builder.AppendFormat (" Name=\"{0}\"", frameworkName);
					nameWritten = true;
				}
			}
		}
		string foundContentName;
		// Looks up the ContentPropertyAttribute once per type and caches it. The matching property
		// is held back so it can be written last as child content.
		if (contentPropertyNames.ContainsKey (valueType))
			contentPropertyName = contentPropertyNames[valueType];
		else {
			foundContentName = string.Empty;
			foreach (Attribute attribute in markupObject.Attributes) {
				if (attribute is ContentPropertyAttribute) {
					ContentPropertyAttribute contentAttribute = attribute as ContentPropertyAttribute;
					if (contentAttribute != null) {
						foundContentName = contentAttribute.Name;
						break;
					}
				}
			}
			contentPropertyNames.Add (valueType, foundContentName);
			contentPropertyName = contentPropertyNames[valueType];
		}
		string propertyName;
		object propertyValue;
		bool isCanvasLeft;
		double canvasLeft;
		bool isCanvasTop;
		double canvasTop;
		Transform transform;
		string leftAttribute, topAttribute;
		Matrix matrix;
		string textContent = string.Empty;
		Transform elementTransform = null;
		bool canvasLeftWritten = false;
		bool canvasTopWritten = false;
		// Main attribute pass. Each property becomes an attribute, inline text, a deferred
		// composite child, or is skipped. Deferred composite children are written after the tag
		// attributes.
		foreach (MarkupProperty property in markupObject.Properties) {
			propertyName = property.Name;
			if (propertyName == contentPropertyName) {
				contentProperty = property;
				continue;
			}
			propertyValue = property.Value;
			// Canvas.Left and Canvas.Top are dropped when they are 0 or NaN, and when they were
			// already written from a translate transform.
			isCanvasLeft = propertyName == "Canvas.Left";
			if (isCanvasLeft) {
				if (canvasLeftWritten)
					continue;
				canvasLeft = (double) property.Value;
				if (canvasLeft == 0 || double.IsNaN (canvasLeft))
					continue;
			}
			isCanvasTop = propertyName == "Canvas.Top";
			if (isCanvasTop) {
				if (canvasTopWritten)
					continue;
				canvasTop = (double) property.Value;
				if (canvasTop == 0 || double.IsNaN (canvasTop))
					continue;
			}
			// A value the markup layer reports as a string becomes element text content, not an
			// attribute.
			if (property.IsValueAsString)
				textContent = propertyValue as string;
			else if (property.IsComposite) {
				// Markup null values produce nothing. Other composite values are written later as
				// property elements.
				if (propertyValue.GetType () == typeof(NullExtension))
					builder.Append ("");
				else
					compositeProperties.Add (property);
			}
			else {
				// A solid Brush or Fill whose color has a resource key becomes a StaticResource
				// reference, and normal formatting is skipped.
				if ((propertyName == "Brush" || propertyName == "Fill") && TryWriteBrushResource (builder, propertyName, propertyValue))
					continue;
				// Path.Data and GeometryDrawing.Geometry are written after this loop from their
				// path-data strings. Clip is always deferred to a property element.
				if ((value is Path) && propertyName == "Data")
					continue;
				if (propertyName == "Clip") {
					compositeProperties.Add (property);
					continue;
				}
				if ((value is GeometryDrawing) && propertyName == "Geometry")
					continue;
				// A pure translation can become Canvas.Left and Canvas.Top. That happens only when
				// no Canvas position was written or set already and the setting is on. Otherwise
				// the transform is kept for an element or written as a matrix attribute.
				if (propertyName == "LayoutTransform" || propertyName == "RenderTransform") {
					transform = propertyValue as Transform;
					if (!canvasLeftWritten && !canvasTopWritten && settings.UseCanvasPositionForTranslateTransform && IsTranslationOnly (transform) && !CanvasLayout.HasPosition (value as FrameworkElement)) {
						leftAttribute = null;
						topAttribute = null;
						matrix = transform.Value;
						double offsetX = matrix.OffsetX;
						// The existing Canvas offset is added to the translation. For example,
						// Canvas.Left 3 plus an X offset of 10 gives Canvas.Left="13". An offset
						// of 0 writes no attribute.
						double currentLeft = Canvas.GetLeft ((UIElement) value);
						if (!double.IsNaN (currentLeft))
							offsetX += currentLeft;
						if (offsetX != 0)
							leftAttribute = string.Format (CultureInfo.InvariantCulture, " Canvas.Left=\"{0}\"", FormatValue (offsetX));
						else
							leftAttribute = "";
						canvasLeftWritten = true;
						matrix = transform.Value;
						double offsetY = matrix.OffsetY;
						double currentTop = Canvas.GetTop ((UIElement) value);
						if (!double.IsNaN (currentTop))
							offsetY += currentTop;
						if (offsetY != 0)
							topAttribute = string.Format (CultureInfo.InvariantCulture, " Canvas.Top=\"{0}\"", FormatValue (offsetY));
						else
							topAttribute = "";
						canvasTopWritten = true;
						builder.Append (leftAttribute).Append (topAttribute);
					}
					else if (settings.WriteTransformationsAsElement)
						elementTransform = propertyValue as Transform;
					else {
						// In attribute form only non-identity transforms are written, using the
						// matrix's string form.
						matrix = transform.Value;
						if (!(matrix.IsIdentity))
							builder.Append (string.Format (CultureInfo.InvariantCulture, " RenderTransform=\"{0}\"", transform.Value));
					}
				}
				else {
					// Name is skipped when names are not being written, or when a name attribute
					// was already added above.
					if (propertyName == "Name" && !(settings.WriteElementNames) | nameWritten) {
						continue;
					}
					string attributeValue;
					if (propertyValue is double || propertyValue is float) {
						// Numbers inside any element whose name contains "Transform" are written
						// at full precision under the invariant culture, bypassing FormatValue.
						if (elementName.IndexOf ("Transform") != -1)
							attributeValue = string.Format (CultureInfo.InvariantCulture, "{0}", propertyValue);
						else {
							// An infinite Range is left out.
							if (propertyName == "Range" && double.IsInfinity ((double) propertyValue)) {
								continue;
							}
							// During the override countdown, Width and Height take the override
							// strings. If one override is null, that attribute is written with an
							// empty value.
							if (hasSizeOverride && remainingOverrideDepth > 0) {
								if (propertyName == "Width")
									attributeValue = widthOverride;
								else if (propertyName == "Height")
									attributeValue = heightOverride;
								else
									attributeValue = FormatValue (propertyValue);
							}
							else
								attributeValue = FormatValue (propertyValue);
						}
					}
					else {
						// Point collections become one space-separated attribute through
						// WriteCollectionAttribute and skip the common append below.
						if (propertyValue is PointCollection) {
							this.WriteCollectionAttribute<PointCollection> ((PointCollection) propertyValue, builder, propertyName);
							continue;
						}
						if (propertyValue is Point3DCollection) {
							this.WriteCollectionAttribute<Point3DCollection> ((Point3DCollection) propertyValue, builder, propertyName);
							continue;
						}
						// Points and 3D points or vectors are written as comma-separated
						// coordinates, each formatted by FormatValue. For example, (1.0, 2.5)
						// becomes "1,2.5".
						if (propertyValue is Point) {
							const string pointFormat = "{0},{1}";
							Point point = (Point) propertyValue;
							string pointX = FormatValue (point.X);
							point = (Point) propertyValue;
							attributeValue = string.Format (pointFormat, pointX, FormatValue (point.Y));
						}
						else if (propertyValue is Point3D) {
							Point3D point3D = (Point3D) propertyValue;
							attributeValue = string.Format ("{0},{1},{2}", FormatValue (point3D.X), FormatValue (point3D.Y), FormatValue (point3D.Z));
						}
						else if (property.Value is Vector3D) {
							global::System.Windows.Media.Media3D.Vector3D vector = (Vector3D) propertyValue;
							attributeValue = string.Format ("{0},{1},{2}", FormatValue (vector.X), FormatValue (vector.Y), FormatValue (vector.Z));
						}
						else if (propertyValue is Rect)
							attributeValue = string.Format (CultureInfo.InvariantCulture, settings.FullNumberFormatString, propertyValue);
						else if ((value is TextBlock) && property.Name == "Text")
							attributeValue = EscapeText (property.Value.ToString ());
						else if ((value is GlyphRun) && (propertyValue is IEnumerable)) {
							// GlyphRun list properties are flattened into one string. Booleans
							// become 1 or 0, and characters are joined without separators. Other
							// items are separated by spaces, and the trailing space is removed
							// afterwards.
							bool hasSeparators = false;
							StringBuilder itemsBuilder = new StringBuilder ();
							foreach (object item in (IEnumerable) propertyValue) {
								if (item is bool)
									itemsBuilder.Append (((bool) item) ? "1" : "0");
								else
									itemsBuilder.Append (item.ToString ());
								if (!(item is char)) {
									hasSeparators = true;
									itemsBuilder.Append (" ");
								}
							}
							if (hasSeparators)
								itemsBuilder.Remove (itemsBuilder.Length - 1, 1);
							attributeValue = itemsBuilder.ToString ();
							if (property.Name == "Characters")
								attributeValue = EscapeText (attributeValue);
						}
						else if (propertyValue is SolidColorBrush)
							attributeValue = FormatColor (((SolidColorBrush) propertyValue).Color);
						else if (propertyValue is Color)
							attributeValue = FormatColor ((Color) propertyValue);
						else if (propertyValue is BitmapSource) {
							BitmapSource bitmapSource = (BitmapSource) propertyValue;
							if (settings.ResolveImagePath != null)
								attributeValue = settings.ResolveImagePath (bitmapSource);
							else
								attributeValue = null;
							if (string.IsNullOrEmpty (attributeValue)) {
								attributeValue = bitmapSource.ToString ();
								if (attributeValue.StartsWith ("file:///"))
									attributeValue = attributeValue.Substring ("file:///".Length);
							}
						}
						else
							attributeValue = propertyValue.ToString ();
					}
					// Common path for simple properties: appends the attribute to the still-open
					// start tag.
					builder.Append (string.Format (CultureInfo.InvariantCulture, " {0}=\"{1}\"", propertyName, attributeValue));
				}
			}
			// Records that Canvas.Left or Canvas.Top has been written, so a later transform or
			// duplicate entry does not write it again.
			if (isCanvasLeft)
				canvasLeftWritten = true;
			if (isCanvasTop)
				canvasTopWritten = true;
		}
		// One step of the override countdown is used per object written here. Objects handled by
		// the dedicated writers do not count.
		if (hasSizeOverride && remainingOverrideDepth > 0)
			remainingOverrideDepth--;
		bool geometryWritten = false;
		bool penWritten = false;
		// Path.Data is written only as a path-data attribute. A geometry that GetGeometryData
		// cannot convert yields no Data at all, because the composite pass also skips Data.
		if (value is Path) {
			string pathData = GetGeometryData (((Path) value).Data);
			if (pathData != "")
				builder.Append (string.Format (" Data=\"{0}\"", pathData));
		}
		else if (value is GeometryDrawing) {
			GeometryDrawing geometryDrawing = value as GeometryDrawing;
			string geometryData = "";
			string penKey;
			// A GeometryDrawing pen with a resource key becomes a StaticResource reference, and
			// penWritten stops the Pen child element. If the geometry cannot be turned into a
			// string, it is still written later as a Geometry child element.
			if (penResourceKeys != null && geometryDrawing.Pen != null && penResourceKeys.TryGetValue (geometryDrawing.Pen, out penKey)) {
				builder.AppendFormat (" Pen=\"{{StaticResource {0}}}\"", penKey);
				penWritten = true;
			}
			geometryData = GetGeometryData (geometryDrawing.Geometry);
			if (geometryData != "") {
				builder.Append (string.Format (" Geometry=\"{0}\"", geometryData));
				geometryWritten = true;
			}
		}
		else if (value is PathGeometry) {
			// A convertible PathGeometry is written as a Figures attribute. Clearing the content
			// property keeps the figures from being written again as children.
			string figures = "";
			PathGeometry pathGeometry = (PathGeometry) value;
			figures = GetGeometryData (pathGeometry);
			if (figures != "") {
				builder.Append (string.Format (" Figures=\"{0}\"", figures));
				geometryWritten = true;
				contentProperty = null;
			}
		}
		else if (value is TextBox) {
			// Underline is detected by reference equality with the shared
			// TextDecorations.Underline collection. TextBox text is written escaped, and its
			// content property is dropped.
			if (((TextBox) value).TextDecorations == TextDecorations.Underline)
				builder.Append (" TextDecorations=\"Underline\"");
			builder.Append (string.Format (" Text=\"{0}\"", EscapeText (((TextBox) value).Text)));
			contentProperty = null;
		}
		else if ((value is TextBlock) && ((TextBlock) value).TextDecorations == TextDecorations.Underline)
			builder.Append (" TextDecorations=\"Underline\"");
		else if (value is ComboBoxItem && ((ComboBoxItem) value).Content is string) {
			// A ComboBoxItem with string content closes with that text inline instead of a content
			// child.
			textContent = ((ComboBoxItem) value).Content as string;
			contentProperty = null;
		}
		else if (value is Model3D || value is Visual3D) {
			// 3D models and visuals get an x:Name when they have a name value set.
			string modelName = ((DependencyObject) value).GetValue (FrameworkElement.NameProperty) as string;
			if (!string.IsNullOrEmpty (modelName)) {
				builder.AppendFormat (" x:Name=\"{0}\"", modelName);
			}
		}
		// Child markup is collected separately, because the start tag must stay open for
		// attributes added during the child pass.
		StringBuilder childrenBuilder = new StringBuilder ();
		// The root writes the resource definitions as its first children. By then its own
		// attributes are already written, so only descendants can refer to keys created in this
		// call.
		if (isRoot) {
			IncreaseIndent ();
			WriteResources (elementName, childrenBuilder);
			DecreaseIndent ();
		}
		if (elementTransform != null) {
			IncreaseIndent ();
			WriteRenderTransform (elementTransform, elementName, childrenBuilder);
			DecreaseIndent ();
		}
		// Resources is written first among the children, then the other composites in their
		// original order, then the content property last.
		if (contentProperty != null || compositeProperties.Count > 0) {
			IncreaseIndent ();
			foreach (MarkupProperty resourcesProperty in compositeProperties) {
				if (resourcesProperty.Name == "Resources") {
					WriteProperty (elementName, childrenBuilder, resourcesProperty);
					break;
				}
			}
			foreach (MarkupProperty compositeProperty in compositeProperties) {
				if ((value is Path) && compositeProperty.Name == "Data")
					continue;
				if (geometryWritten && (value is GeometryDrawing) && compositeProperty.Name == "Geometry")
					continue;
				if (compositeProperty.Name == "Resources")
					continue;
				if (penWritten && compositeProperty.Name == "Pen")
					continue;
				// Underline decorations are skipped as children, since they were already written
				// as an attribute.
				if ((compositeProperty.Name == "TextDecorations") && compositeProperty.Value == TextDecorations.Underline)
					continue;
				if (compositeProperty.Name == "Clip")
					WriteClipProperty (elementName, childrenBuilder, compositeProperty);
				else if (compositeProperty.Name == "RenderTransform") {
					if (settings.WriteTransformationsAsElement)
						WriteProperty (elementName, childrenBuilder, compositeProperty);
					else {
						// With transforms as attributes, a composite RenderTransform is appended
						// to builder itself. The start tag is still open at this point, so it
						// becomes an attribute.
						Transform renderTransform = compositeProperty.Value as Transform;
						matrix = renderTransform.Value;
						if (!matrix.IsIdentity)
							builder.Append (string.Format (CultureInfo.InvariantCulture, " RenderTransform=\"{0}\"", renderTransform.Value));
					}
				}
				else
					WriteProperty (elementName, childrenBuilder, compositeProperty);
			}
			if (contentProperty != null)
				WritePropertyValue (childrenBuilder, contentProperty);
			DecreaseIndent ();
		}
		// Text content closes the element inline as >text</Name>, with the text XML-escaped.
		if (textContent != "") {
			builder.AppendFormat (">{0}</{1}>{2}", XmlEscaper.EscapeXmlText (textContent), elementName, Environment.NewLine);
			return;
		}
		// With no children the element self-closes. Otherwise the child buffer is placed between
		// the start and end tags.
		if (childrenBuilder.Length == 0) {
			builder.Append ("/>" + Environment.NewLine);
			return;
		}
		builder.AppendFormat (">{3}{0}{1}</{2}>{3}", childrenBuilder, Indent, elementName, Environment.NewLine);
	}
	/// <summary>
	/// Hook that lets derived writers write Clip differently. The base version writes it as a
	/// normal property element.
	/// </summary>
	protected virtual void WriteClipProperty (string elementName, StringBuilder builder, MarkupProperty property) {
		WriteProperty (elementName, builder, property);
	}
	/// <summary>
	/// Writes an Image element straight from the control's properties, without the markup walk.
	/// Stretch, alignment and direction are written only when they differ from WPF's defaults
	/// (Uniform, Both, Stretch).
	/// </summary>
	protected virtual void WriteImage (Image image, StringBuilder builder) {
		string source = null;

		string nameAttribute = "";
		BitmapImage bitmapImage = image.Source as BitmapImage;
		double left, top;
		string positionAttributes;

		// An explicit Canvas position from CanvasLayout takes priority. When one is found, a
		// translate transform is not folded into Canvas attributes.
		if (CanvasLayout.TryGetPosition (image, out left, out top))
			positionAttributes = string.Format(" Canvas.Left=\"{0}\" Canvas.Top=\"{1}\"", FormatNumber (left), FormatNumber (top));
		else
			positionAttributes = "";
		
		// The control's own Name comes first, then the registered name, written as Name="...".
		nameAttribute = image.Name;
		if (string.IsNullOrEmpty (nameAttribute) && elementNames != null)
			nameAttribute = GetElementName (image);
		if (!string.IsNullOrEmpty (nameAttribute)) {
			nameAttribute = string.Format (" Name=\"{0}\"", nameAttribute);
		}
		string layoutAttributes;
		if (image.Stretch == Stretch.Uniform)
			layoutAttributes = "";
		else
			layoutAttributes = string.Format(" Stretch=\"{0}\"", image.Stretch);
		if (image.StretchDirection != StretchDirection.Both)
			layoutAttributes += string.Format(" StretchDirection=\"{0}\"", image.StretchDirection);
		if (image.HorizontalAlignment != HorizontalAlignment.Stretch)
			layoutAttributes += string.Format(" HorizontalAlignment=\"{0}\"", image.HorizontalAlignment);
		if (image.VerticalAlignment != VerticalAlignment.Stretch)
			layoutAttributes += string.Format(" VerticalAlignment=\"{0}\"", image.VerticalAlignment);
		string transformAttributes = "";
		Matrix matrix;
		Transform elementTransform = null;
		if (image.RenderTransform != null && !image.RenderTransform.Value.IsIdentity) {
			// As in WriteObjectCore, a pure translation becomes Canvas.Left and Canvas.Top. Here
			// the existing Canvas offset is added only when the matching translation part is
			// non-zero.
			if (settings.UseCanvasPositionForTranslateTransform && IsTranslationOnly (image.RenderTransform) && positionAttributes == "") {
				matrix = image.RenderTransform.Value;
				double offsetX = matrix.OffsetX;
				string leftAttribute;
				if (offsetX != 0) {
					double canvasLeft = Canvas.GetLeft (image);
					if (!double.IsNaN (canvasLeft))
						offsetX += canvasLeft;
					leftAttribute = string.Format (CultureInfo.InvariantCulture, " Canvas.Left=\"{0}\"", FormatValue (offsetX));
				}
				else
					leftAttribute = "";
				matrix = image.RenderTransform.Value;
				double offsetY = matrix.OffsetY;
				string topAttribute;
				if (offsetY != 0) {
					double canvasTop = Canvas.GetTop (image);
					if (!double.IsNaN (canvasTop))
						offsetY += canvasTop;
					topAttribute = string.Format (CultureInfo.InvariantCulture, " Canvas.Top=\"{0}\"", FormatValue (offsetY));
				}
				else
					topAttribute = "";
				transformAttributes = leftAttribute + topAttribute;
				elementTransform = null;
			}
			else if (settings.WriteTransformationsAsElement)
				elementTransform = image.RenderTransform;
			else {
				transformAttributes = string.Format (CultureInfo.InvariantCulture, " RenderTransform=\"{0}\"", image.RenderTransform.Value);
				elementTransform = null;
			}
		}
		BitmapSource bitmapSource = image.Source as BitmapSource;
		if (bitmapSource != null) {
			if (settings.ResolveImagePath != null)
				source = settings.ResolveImagePath (bitmapSource);
			if (string.IsNullOrEmpty (source)) {
				if (bitmapImage != null) {
					if (bitmapImage.UriSource != null) {
						source = bitmapImage.UriSource.ToString ();
						if (source.StartsWith ("file:///"))
							source = source.Substring ("file:///".Length);
					}
					else {
						source = string.Format (settings.DefaultImageUriFormatString, imageIndex, "png");
						imageIndex++;
					}
				}
			}
		}
		// Width and Height are always written through FormatNumber, even when they were never set
		// on the control.
		builder.Append (string.Format("{0}<Image{1}{2} Source=\"{3}\" Width=\"{4}\" Height=\"{5}\"{6}{7}", Indent, nameAttribute, positionAttributes, source, FormatNumber (image.Width), FormatNumber (image.Height), layoutAttributes, transformAttributes));
		// A transform kept as an element turns the tag into an open element with a RenderTransform
		// child. Otherwise the tag self-closes.
		if (elementTransform != null) {
			builder.AppendLine (">");
			IncreaseIndent ();
			WriteRenderTransform (elementTransform, "Image", builder);
			DecreaseIndent ();
			builder.Append (string.Format("{0}</Image>{1}", Indent, Environment.NewLine));
		}
		else
			builder.AppendLine (" />");
	}
	/// <summary>
	/// True for a non-identity matrix with unit scale and no skew or rotation, meaning only the
	/// offsets are non-zero. For example, a translate of (10, 0) returns true, while a scale of 2
	/// returns false.
	/// </summary>
	private bool IsTranslationOnly (Transform transform) {
		Matrix matrix = transform.Value;
		bool isTranslation = !matrix.IsIdentity && matrix.M11 == 1 && matrix.M12 == 0 && matrix.M21 == 0 && matrix.M22 == 1;
		return isTranslation;
	}
	/// <summary>
	/// Writes the transform as a MatrixTransform property element, with the six matrix values in
	/// M11 M12 M21 M22 OffsetX OffsetY order. Identity or null transforms write nothing.
	/// </summary>
	private void WriteRenderTransform (Transform transform, string elementName, StringBuilder builder) {
		if (transform != null) {
			if (!transform.Value.IsIdentity) {
				Matrix matrix = transform.Value;
				builder.Append (string.Format("{0}<{1}.RenderTransform>{2}", Indent, elementName, Environment.NewLine));
				IncreaseIndent ();
				builder.Append (string.Format("{0}<MatrixTransform Matrix=\"{1} {2} {3} {4} {5} {6}\"/>{7}", Indent, matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY, Environment.NewLine));
				DecreaseIndent ();
				builder.Append (string.Format("{0}</{1}.RenderTransform>{2}", Indent, elementName, Environment.NewLine));
			}
		}
	}
	/// <summary>
	/// Writes an ImageDrawing with its Rect as four numbers. The image source is written as a
	/// nested BitmapImage only when the source is a BitmapImage and a URI can be found; otherwise
	/// the element stays empty.
	/// </summary>
	protected virtual void WriteImageDrawing (ImageDrawing drawing, StringBuilder builder) {
		string nameAttribute = "";
		BitmapImage bitmapImage = drawing.ImageSource as BitmapImage;
		if (elementNames != null) {
			nameAttribute = GetElementName (drawing);
			if (!string.IsNullOrEmpty (nameAttribute)) {
				nameAttribute = string.Format (" x:Name=\"{0}\"", nameAttribute);
			}
		}
		builder.Append (string.Format("{0}<ImageDrawing{1} Rect=\"{2} {3} {4} {5}\">{6}", Indent, nameAttribute, FormatNumber (drawing.Rect.X), FormatNumber (drawing.Rect.Y), FormatNumber (drawing.Rect.Width), FormatNumber (drawing.Rect.Height), Environment.NewLine));
		if (bitmapImage != null) {
			string uri;
			// A resolver callback that returns empty text drops the ImageSource child. It does not
			// fall back to UriSource.
			if (settings.ResolveImagePath != null)
				uri = settings.ResolveImagePath (bitmapImage);
			else if (bitmapImage.UriSource != null) {
				uri = bitmapImage.UriSource.ToString ();
				if (uri.StartsWith ("file:///"))
					uri = uri.Substring ("file:///".Length);
			}
			else {
				uri = string.Format (settings.DefaultImageUriFormatString, imageIndex, "png");
				imageIndex++;
			}
			if (!string.IsNullOrEmpty (uri)) {
				IncreaseIndent ();
				builder.Append (string.Format("{0}<ImageDrawing.ImageSource>{1}", Indent, Environment.NewLine));
				IncreaseIndent ();
				WriteBitmapImage (bitmapImage, uri, builder);
				DecreaseIndent ();
				builder.Append (string.Format("{0}</ImageDrawing.ImageSource>{1}", Indent, Environment.NewLine));
				DecreaseIndent ();
			}
		}
		builder.Append (string.Format("{0}</ImageDrawing>{1}", Indent, Environment.NewLine));
	}
	/// <summary>
	/// Writes a MeshGeometry3D with each non-empty collection as an attribute. Each attribute after
	/// the first goes on a new line, aligned under the first one.
	/// </summary>
	private void WriteMeshGeometry (MeshGeometry3D mesh, StringBuilder builder) {
		builder.Append (Indent);
		builder.Append ("<MeshGeometry3D ");
		// The alignment column is the current indent plus the length of "<MeshGeometry3D ", which
		// is 16. For example, an indent of 4 puts later attributes at column 20.
		int attributeIndent = currentIndent + "<MeshGeometry3D ".Length;
		bool hasPositions = mesh.Positions != null && mesh.Positions.Count > 0;
		bool hasTriangleIndices = mesh.TriangleIndices != null && mesh.TriangleIndices.Count > 0;
		bool hasNormals = mesh.Normals != null && mesh.Normals.Count > 0;
		bool hasTextureCoordinates = mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count > 0;
		if (hasPositions) {
			builder.Append ("Positions=\"");
			this.AppendCollection<Point3DCollection> (mesh.Positions, builder);
			builder.Append ("\"");
			// A line break is added only when another attribute follows, so the last attribute
			// stays on the line with the closing "/>".
			if (hasTriangleIndices || hasNormals || hasTextureCoordinates)
				builder.AppendLine ();
		}
		if (hasTriangleIndices) {
			if (hasPositions)
				builder.Append (GetIndentString (attributeIndent));
			builder.Append ("TriangleIndices=\"");
			this.AppendCollection<Int32Collection> (mesh.TriangleIndices, builder);
			builder.Append ('"');
			if (hasNormals || hasTextureCoordinates)
				builder.AppendLine ();
		}
		if (hasNormals) {
			if (hasPositions || hasTriangleIndices)
				builder.Append (GetIndentString (attributeIndent));
			builder.Append ("Normals=\"");
			this.AppendCollection<Vector3DCollection> (mesh.Normals, builder);
			builder.Append ("\"");
			if (hasTextureCoordinates)
				builder.AppendLine ();
		}
		if (hasTextureCoordinates) {
			if (hasPositions || hasTriangleIndices || hasNormals)
				builder.Append (GetIndentString (attributeIndent));
			builder.Append ("TextureCoordinates=\"");
			this.AppendCollection<PointCollection> (mesh.TextureCoordinates, builder);
			builder.Append ("\"");
		}
		builder.Append ("/>\r\n");
	}
	/// <summary>
	/// Writes a BitmapImage element. When no uri is passed in, it resolves one the same way as
	/// WriteImageDrawing, including using up an imageIndex value for generated names.
	/// </summary>
	protected virtual void WriteBitmapImage (BitmapImage bitmapImage, string uri, StringBuilder builder) {
		if (bitmapImage != null) {
			if (string.IsNullOrEmpty (uri)) {
				if (settings.ResolveImagePath != null)
					uri = settings.ResolveImagePath (bitmapImage);
				else if (bitmapImage.UriSource != null) {
					uri = bitmapImage.UriSource.ToString ();
					if (uri.StartsWith ("file:///"))
						uri = uri.Substring ("file:///".Length);
				}
				else {
					uri = string.Format (settings.DefaultImageUriFormatString, imageIndex, "png");
					imageIndex++;
				}
			}
			if (!string.IsNullOrEmpty (uri)) {
				string decodeAttributes = "";
				// Decode sizes are written only when both are positive. Setting just one of them
				// writes neither.
				if (!double.IsNaN (bitmapImage.DecodePixelWidth) && bitmapImage.DecodePixelWidth > 0 && !double.IsNaN (bitmapImage.DecodePixelHeight) && bitmapImage.DecodePixelHeight > 0)
					decodeAttributes = string.Format(" DecodePixelWidth=\"{0:0}\" DecodePixelHeight=\"{1:0}\"", bitmapImage.DecodePixelWidth, bitmapImage.DecodePixelHeight);
				builder.Append (string.Format("{0}<BitmapImage{1} UriSource=\"{2}\"/>{3}", Indent, decodeAttributes, XmlEscaper.EscapeXmlText (uri), Environment.NewLine));
			}
		}
	}
	/// <summary>
	/// Writes Name="{StaticResource key}" for a solid brush whose color count meets the limit. This
	/// works only after WriteResources has built brushResourceKeys. Returns false when nothing was
	/// written, and the caller then formats the brush normally.
	/// </summary>
	private bool TryWriteBrushResource (StringBuilder builder, string propertyName, object value) {
		bool written = false;
		if (resourceSettings == null || resourceSettings.ResourcesCountLimit <= 0)
			return false;
		if (value is SolidColorBrush) {
			SolidColorBrush brush = (SolidColorBrush) value;
			int usageCount;
			if (brushResourceKeys != null && colorUsageCounts.TryGetValue (brush.Color, out usageCount) && usageCount >= resourceSettings.ResourcesCountLimit) {
				string resourceKey = brushResourceKeys[brush.Color];
				builder.AppendFormat (" {0}=\"{{StaticResource {1}}}\"", propertyName, resourceKey);
				written = true;
			}
		}
		return written;
	}
	/// <summary>
	/// Writes a property as &lt;Element.Property&gt; with its value one indent level deeper.
	/// </summary>
	protected void WriteProperty (string elementName, StringBuilder builder, MarkupProperty property) {
		string propertyElementName = elementName + "." + property.Name;
		builder.Append (Indent + "<" + propertyElementName + ">");
		builder.Append (Environment.NewLine);
		IncreaseIndent ();
		WritePropertyValue (builder, property);
		DecreaseIndent ();
		builder.Append (Indent + "</" + propertyElementName + ">" + Environment.NewLine);
	}
	/// <summary>
	/// Composite IList values write each item as an element in turn. IDictionary values write each
	/// entry with its key. Anything else is written as a single object.
	/// </summary>
	private void WritePropertyValue (StringBuilder builder, MarkupProperty property) {
		if (!(property.IsComposite)) {
			WriteObject (property.Value, builder);
			return;
		}
		IList list = property.Value as IList;
		IDictionary dictionary = property.Value as IDictionary;
		if (list != null) {
			foreach (object item in list) {
				WriteObject (item, builder);
			}
		}
		else if (dictionary != null) {
			foreach (object itemKey in dictionary.Keys) {
				WriteKeyedObject (itemKey, dictionary[itemKey], builder);
			}
		}
		else {
			WriteObject (property.Value, builder);
		}
	}
	/// <summary>
	/// Returns path-data text for path, stream or group geometry, and an empty string for other
	/// geometry types. The result is cut to MaxDataTextLength when that is positive. For example,
	/// with a limit of 10, a 25-character string becomes its first 10 characters plus "...".
	/// </summary>
	private string GetGeometryData (global::System.Windows.Media.Geometry geometry) {
		string data = "";
		if (geometry is PathGeometry || geometry is StreamGeometry) {
			if (geometry is PathGeometry)
				data = GetPathGeometryData (geometry as PathGeometry);
			else
				data = GetStreamGeometryData (geometry as StreamGeometry);
		}
		else if (geometry is GeometryGroup) {
			GeometryGroup group = geometry as GeometryGroup;
			StringBuilder groupBuilder = new StringBuilder ();
			AppendGeometryGroupData (groupBuilder, group);
			if (groupBuilder.Length > 0) {
				// Removes the trailing space that AppendGeometryGroupData leaves after the last
				// child.
				groupBuilder.Remove (groupBuilder.Length - 1, 1);
			}
			data = groupBuilder.ToString ();
		}
		if (settings.MaxDataTextLength > 0 && data.Length > settings.MaxDataTextLength)
			data = data.Substring (0, settings.MaxDataTextLength) + "...";
		return data;
	}
	/// <summary>
	/// With NumberFormatString set, calls the non-public ConvertToString(format, provider) through
	/// reflection, so coordinates follow that format. Without it, or when the method is not found,
	/// it falls back to invariant ToString. Any exception ends in plain ToString.
	/// </summary>
	private string GetPathGeometryData (PathGeometry geometry) {
		if (geometry == null)
			return "";
		try {
			if (pathGeometryConvertToString == null) {
				pathGeometryConvertToString = typeof(PathGeometry).GetMethod ("ConvertToString", BindingFlags.Instance | BindingFlags.NonPublic);
			}
			if (string.IsNullOrEmpty (settings.NumberFormatString) || pathGeometryConvertToString == null) {
				return geometry.ToString (CultureInfo.InvariantCulture);
			}
			else {
				return (string) pathGeometryConvertToString.Invoke (geometry, new object[] {settings.NumberFormatString, CultureInfo.InvariantCulture});
			}
		}
		catch {
			return geometry.ToString ();
		}
	}
	private string GetStreamGeometryData (StreamGeometry geometry) {
		if (geometry == null)
			return "";
		try {
			if (streamGeometryConvertToString == null) {
				streamGeometryConvertToString = typeof(StreamGeometry).GetMethod ("ConvertToString", BindingFlags.Instance | BindingFlags.NonPublic);
			}
			if (string.IsNullOrEmpty (settings.NumberFormatString) || streamGeometryConvertToString == null) {
				return geometry.ToString (CultureInfo.InvariantCulture);
			}
			else {
				return (string) streamGeometryConvertToString.Invoke (geometry, new object[] {settings.NumberFormatString, CultureInfo.InvariantCulture});
			}
		}
		catch {
			return geometry.ToString ();
		}
	}
	private void AppendGeometryGroupData (StringBuilder builder, GeometryGroup group) {
		if (builder.Length == 0) {
			// Only the outermost call writes the fill-rule prefix, F1 for Nonzero and F0
			// otherwise. Nested groups find the builder already non-empty and add no prefix.
			builder.Append (group.FillRule == FillRule.Nonzero ? "F1" : "F0");
		}
		foreach (global::System.Windows.Media.Geometry child in group.Children) {
			string childData = "";
			// Nested groups are flattened into the same builder. Child geometries that are neither
			// path nor stream geometries add nothing.
			if (child is GeometryGroup)
				AppendGeometryGroupData (builder, child as GeometryGroup);
			else if (child is PathGeometry)
				childData = GetPathGeometryData (child as PathGeometry);
			else if (child is StreamGeometry)
				childData = GetStreamGeometryData (child as StreamGeometry);
			if (childData != "") {
				// A child's own fill-rule prefix is removed so only the group's rule is kept. For
				// example, "F1 M0,0L1,1" becomes " M0,0L1,1" before the trailing space is added.
				if (childData[0] == 'F')
					childData = childData.Substring (2);
				builder.Append (childData);
				builder.Append (" ");
			}
		}
	}
	/// <summary>
	/// Indentation is plain spaces. A width of zero returns an empty string.
	/// </summary>
	protected string Indent { get { return GetIndentString (currentIndent); } }
	protected static string GetIndentString (int count) {
		if (count == 0)
			return string.Empty;
		return new string(' ', count);
	}
	protected void IncreaseIndent () {
		currentIndent += settings.IndentStep;
	}
	protected void DecreaseIndent () {
		currentIndent -= settings.IndentStep;
		if (currentIndent < 0)
			currentIndent = 0;
	}
	/// <summary>
	/// Looks up a registered name, applies NameFormatString, and then IdentifierSanitizer. Returns
	/// an empty string when the object is not registered. elementNames must not be null.
	/// </summary>
	private string GetElementName (object element) {
		string name = null;
		if (elementNames.TryGetValue (element, out name)) {
			if (!string.IsNullOrEmpty (settings.NameFormatString))
				name = string.Format (settings.NameFormatString, name);
			name = IdentifierSanitizer.SanitizeIdentifier (ref name);
		}
		else
			name = string.Empty;
		return name;
	}
	private string GetKnownColorName (Color color) {
		// Packs the color as ARGB into one 32-bit value, alpha in the top byte. For example,
		// A=0x80, R=1, G=2, B=3 gives 0x80010203. Returns null when no name matches.
		uint argb = (uint) color.A << 24 | (uint) color.R << 16 | (uint) color.G << 8 | color.B;
		EnsureColorNames ();
		string name;
		colorNames.TryGetValue (argb, out name);
		return name;
	}
	/// <summary>
	/// With UseColorNames, a color matching a named entry is written by name. Otherwise it uses
	/// Color.ToString.
	/// </summary>
	private string FormatColor (Color color) {
		uint argb;
		string text;
		if (settings.UseColorNames) {
			argb = (uint) color.A << 24 | (uint) color.R << 16 | (uint) color.G << 8 | color.B;
			EnsureColorNames ();
			if (!colorNames.TryGetValue (argb, out text))
				text = color.ToString ();
		}
		else
			text = color.ToString ();
		return text;
	}
	/// <summary>
	/// Writes attributeName="..." with the collection's items separated by spaces.
	/// </summary>
	private void WriteCollectionAttribute<T> (T collection, StringBuilder builder, string attributeName)
		where T : IList {
		builder.Append (' ').Append (attributeName).Append ("=\"");
		this.AppendCollection<T> (collection, builder);
		builder.Append ('"');
	}
	private void AppendCollection<T> (T collection, StringBuilder builder)
		where T : IList {
		if (collection == null || collection.Count == 0) {
			return;
		}
		int count = collection.Count;
		int lastIndex = count - 1;
		int index;
		// The element type is decided by the first item. Integer-like items use ToString. All
		// others go through FullNumberFormatString under the invariant culture. Empty or null
		// collections append nothing.
		if (collection[0] is int || collection[0] is long || collection[0] is byte) {
			for (index = 0; index < count; index++) {
				builder.Append (collection[index].ToString ());
				if (index < lastIndex) {
					builder.Append (' ');
				}
			}
		}
		else {
			string numberFormat = settings.FullNumberFormatString;
			for (int i = 0; i < count; i++) {
				builder.AppendFormat (CultureInfo.InvariantCulture, numberFormat, collection[i]);
				if (i < lastIndex) {
					builder.Append (' ');
				}
			}
		}
	}
	/// <summary>
	/// Formats with FullNumberFormatString under the current thread culture. During Format that
	/// culture is invariant.
	/// </summary>
	protected string FormatNumber (double value) {
		return string.Format (settings.FullNumberFormatString, value);
	}
	/// <summary>
	/// Non-floating values use ToString. Whole numbers are written without decimals, so 4.0 becomes
	/// "4". When NumberFormatString is "0", fractions strictly between -1 and 1 use one decimal
	/// place, so 0.5 becomes "0.5" and is not rounded away.
	/// </summary>
	private string FormatValue (object value) {
		if (!(value is double) && !(value is float))
			return value.ToString ();
		double number;
		if (value is float) {
			number = Convert.ToDouble ((float) value);
		}
		else
			number = (double) value;
		string text;
		if (number % 1 == 0)
			text = string.Format ("{0:0}", value);
		else if (settings.NumberFormatString == "0" && (number < 1 && number > -1))
			text = string.Format (CultureInfo.InvariantCulture, "{0:0.0}", value);
		else {
			// Other fractions use the full format, and then trailing zeros and a bare trailing
			// point are trimmed. For example, if the format produced "1.2500", the result is
			// "1.25".
			text = string.Format (CultureInfo.InvariantCulture, settings.FullNumberFormatString, value);
			if (text.Contains (".") && text.Length > 1) {
				if (text.EndsWith ("0")) {
					int index = text.Length - 1;
					char character = text[index];
					while (character == '0' && index >= 0) {
						index--;
						character = text[index];
					}
					text = text.Substring (0, index + 1);
					if (text.EndsWith ("."))
						text = text.Substring (0, text.Length - 1);
				}
			}
		}
		return text;
	}
	/// <summary>
	/// Decides between Name and x:Name: FrameworkElement and FrameworkContentElement types get
	/// plain Name.
	/// </summary>
	private bool SupportsNameProperty (object element) {
		if (element is FrameworkElement || element is FrameworkContentElement)
			return true;
		return false;
	}
	/// <summary>
	/// Escapes XML special characters and CR, LF and tab as character references. Other control
	/// characters below 32 are dropped. If the text contains any brace, it is prefixed with "{}" so
	/// XAML reads it literally, not as a markup extension; for example, "{a}" becomes "{}{a}".
	/// </summary>
	private static string EscapeText (string text) {
		string escaped;
		if (text.Length > 0) {
			escaped = "";
			bool hasBraces = false;
			for (int i = 0; i < text.Length; i++) {
				char character = text[i];
				switch (character) {
				case '&':
					escaped += "&amp;";
					break;
				case '\'':
					escaped += "&apos;";
					break;
				case '"':
					escaped += "&quot;";
					break;
				case '<':
					escaped += "&lt;";
					break;
				case '>':
					escaped += "&gt;";
					break;
				case '\r':
					escaped += "&#13;";
					break;
				case '\n':
					escaped += "&#10;";
					break;
				case '\t':
					escaped += "&#9;";
					break;
				default:
					if (character == '{' || character == '}')
						hasBraces = true;
					if (character < 32)
						escaped = escaped ?? "";
					else
						escaped += character.ToString ();
					break;
				}
			}
			if (hasBraces)
				escaped = "{}" + escaped;
		}
		else
			escaped = text;
		return escaped;
	}
	/// <summary>
	/// Fills the name table on first use. It maps packed ARGB values, in the layout built by
	/// GetKnownColorName, to named colors.
	/// </summary>
	private void EnsureColorNames () {
		if (colorNames == null) {
			colorNames = new Dictionary<uint, string> ();
			colorNames.Add(4293982463, "AliceBlue");
			colorNames.Add(4294634455, "AntiqueWhite");
			colorNames.Add(4278255615, "Aqua");
			colorNames.Add(4286578644, "Aquamarine");
			colorNames.Add(4293984255, "Azure");
			colorNames.Add(4294309340, "Beige");
			colorNames.Add(4294960324, "Bisque");
			colorNames.Add(4278190080, "Black");
			colorNames.Add(4294962125, "BlanchedAlmond");
			colorNames.Add(4278190335, "Blue");
			colorNames.Add(4287245282, "BlueViolet");
			colorNames.Add(4289014314, "Brown");
			colorNames.Add(4292786311, "BurlyWood");
			colorNames.Add(4284456608, "CadetBlue");
			colorNames.Add(4286578432, "Chartreuse");
			colorNames.Add(4291979550, "Chocolate");
			colorNames.Add(4294934352, "Coral");
			colorNames.Add(4284782061, "CornflowerBlue");
			colorNames.Add(4294965468, "Cornsilk");
			colorNames.Add(4292613180, "Crimson");
			colorNames.Add(4278190219, "DarkBlue");
			colorNames.Add(4278225803, "DarkCyan");
			colorNames.Add(4290283019, "DarkGoldenrod");
			colorNames.Add(4289309097, "DarkGray");
			colorNames.Add(4278215680, "DarkGreen");
			colorNames.Add(4290623339, "DarkKhaki");
			colorNames.Add(4287299723, "DarkMagenta");
			colorNames.Add(4283788079, "DarkOliveGreen");
			colorNames.Add(4294937600, "DarkOrange");
			colorNames.Add(4288230092, "DarkOrchid");
			colorNames.Add(4287299584, "DarkRed");
			colorNames.Add(4293498490, "DarkSalmon");
			colorNames.Add(4287609999, "DarkSeaGreen");
			colorNames.Add(4282924427, "DarkSlateBlue");
			colorNames.Add(4281290575, "DarkSlateGray");
			colorNames.Add(4278243025, "DarkTurquoise");
			colorNames.Add(4287889619, "DarkViolet");
			colorNames.Add(4294907027, "DeepPink");
			colorNames.Add(4278239231, "DeepSkyBlue");
			colorNames.Add(4285098345, "DimGray");
			colorNames.Add(4280193279, "DodgerBlue");
			colorNames.Add(4289864226, "Firebrick");
			colorNames.Add(4294966000, "FloralWhite");
			colorNames.Add(4280453922, "ForestGreen");
			colorNames.Add(4292664540, "Gainsboro");
			colorNames.Add(4294506751, "GhostWhite");
			colorNames.Add(4294956800, "Gold");
			colorNames.Add(4292519200, "Goldenrod");
			colorNames.Add(4286611584, "Gray");
			colorNames.Add(4278222848, "Green");
			colorNames.Add(4289593135, "GreenYellow");
			colorNames.Add(4293984240, "Honeydew");
			colorNames.Add(4294928820, "HotPink");
			colorNames.Add(4291648604, "IndianRed");
			colorNames.Add(4283105410, "Indigo");
			colorNames.Add(4294967280, "Ivory");
			colorNames.Add(4293977740, "Khaki");
			colorNames.Add(4293322490, "Lavender");
			colorNames.Add(4294963445, "LavenderBlush");
			colorNames.Add(4286381056, "LawnGreen");
			colorNames.Add(4294965965, "LemonChiffon");
			colorNames.Add(4289583334, "LightBlue");
			colorNames.Add(4293951616, "LightCoral");
			colorNames.Add(4292935679, "LightCyan");
			colorNames.Add(4294638290, "LightGoldenrodYellow");
			colorNames.Add(4292072403, "LightGray");
			colorNames.Add(4287688336, "LightGreen");
			colorNames.Add(4294948545, "LightPink");
			colorNames.Add(4294942842, "LightSalmon");
			colorNames.Add(4280332970, "LightSeaGreen");
			colorNames.Add(4287090426, "LightSkyBlue");
			colorNames.Add(4286023833, "LightSlateGray");
			colorNames.Add(4289774814, "LightSteelBlue");
			colorNames.Add(4294967264, "LightYellow");
			colorNames.Add(4278255360, "Lime");
			colorNames.Add(4281519410, "LimeGreen");
			colorNames.Add(4294635750, "Linen");
			colorNames.Add(4294902015, "Magenta");
			colorNames.Add(4286578688, "Maroon");
			colorNames.Add(4284927402, "MediumAquamarine");
			colorNames.Add(4278190285, "MediumBlue");
			colorNames.Add(4290401747, "MediumOrchid");
			colorNames.Add(4287852763, "MediumPurple");
			colorNames.Add(4282168177, "MediumSeaGreen");
			colorNames.Add(4286277870, "MediumSlateBlue");
			colorNames.Add(4278254234, "MediumSpringGreen");
			colorNames.Add(4282962380, "MediumTurquoise");
			colorNames.Add(4291237253, "MediumVioletRed");
			colorNames.Add(4279834992, "MidnightBlue");
			colorNames.Add(4294311930, "MintCream");
			colorNames.Add(4294960353, "MistyRose");
			colorNames.Add(4294960309, "Moccasin");
			colorNames.Add(4294958765, "NavajoWhite");
			colorNames.Add(4278190208, "Navy");
			colorNames.Add(4294833638, "OldLace");
			colorNames.Add(4286611456, "Olive");
			colorNames.Add(4285238819, "OliveDrab");
			colorNames.Add(4294944000, "Orange");
			colorNames.Add(4294919424, "OrangeRed");
			colorNames.Add(4292505814, "Orchid");
			colorNames.Add(4293847210, "PaleGoldenrod");
			colorNames.Add(4288215960, "PaleGreen");
			colorNames.Add(4289720046, "PaleTurquoise");
			colorNames.Add(4292571283, "PaleVioletRed");
			colorNames.Add(4294963157, "PapayaWhip");
			colorNames.Add(4294957753, "PeachPuff");
			colorNames.Add(4291659071, "Peru");
			colorNames.Add(4294951115, "Pink");
			colorNames.Add(4292714717, "Plum");
			colorNames.Add(4289781990, "PowderBlue");
			colorNames.Add(4286578816, "Purple");
			colorNames.Add(4294901760, "Red");
			colorNames.Add(4290547599, "RosyBrown");
			colorNames.Add(4282477025, "RoyalBlue");
			colorNames.Add(4287317267, "SaddleBrown");
			colorNames.Add(4294606962, "Salmon");
			colorNames.Add(4294222944, "SandyBrown");
			colorNames.Add(4281240407, "SeaGreen");
			colorNames.Add(4294964718, "SeaShell");
			colorNames.Add(4288696877, "Sienna");
			colorNames.Add(4290822336, "Silver");
			colorNames.Add(4287090411, "SkyBlue");
			colorNames.Add(4285160141, "SlateBlue");
			colorNames.Add(4285563024, "SlateGray");
			colorNames.Add(4294966010, "Snow");
			colorNames.Add(4278255487, "SpringGreen");
			colorNames.Add(4282811060, "SteelBlue");
			colorNames.Add(4291998860, "Tan");
			colorNames.Add(4278222976, "Teal");
			colorNames.Add(4292394968, "Thistle");
			colorNames.Add(4294927175, "Tomato");
			colorNames.Add(16777215, "Transparent");
			colorNames.Add(4282441936, "Turquoise");
			colorNames.Add(4293821166, "Violet");
			colorNames.Add(4294303411, "Wheat");
			colorNames.Add(4294967295, "White");
			colorNames.Add(4294309365, "WhiteSmoke");
			colorNames.Add(4294967040, "Yellow");
			colorNames.Add(4288335154, "YellowGreen");
		}
	}
}
