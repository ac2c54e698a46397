/*
 * Renders an SVG source as one image that the element draws itself, sized like an Image with
 * Stretch and StretchDirection. Changes to Source, SourceStream, OptimizationPercent or AutoSize
 * each call ReadSvg. ReadSvg opens or rewinds the stream, lets SvgFileLoading swap an opened
 * stream, reads a geometry image through the reader kept in InnerReaderSvg and raises
 * SvgFileLoaded. Between BeginInit and EndInit those changes only set a pending flag, so a control
 * built in markup reads once with all its values in place. Measure and arrange both scale the last
 * read image's size, and OnRender draws that image over the render size.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Cyvivia.Common.ReaderSvg;

namespace Cyvivia.Controls;

[DefaultProperty("Source")]
public class SvgDrawing : FrameworkElement, System.Windows.Markup.IUriContext, System.ComponentModel.ISupportInitialize
{
	/// <summary>
	/// Set from BeginInit until EndInit. While it is true, property callbacks postpone reading, so
	/// nothing is read while values are only partly set.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool isInitializing;

	/// <summary>
	/// Records that a property which triggers reading changed during initialization, so EndInit
	/// reads once. It is reset before that read.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool isReadPending;

	public static readonly DependencyProperty SourceProperty;

	public static readonly DependencyProperty SourceStreamProperty;

	public static readonly DependencyProperty OptimizationPercentProperty;

	public static readonly DependencyProperty StretchDirectionProperty;

	public static readonly DependencyProperty StretchProperty;

	public static readonly DependencyProperty AutoSizeProperty;

	/// <summary>
	/// ReadSvg clamps this value into 0..100 before it picks geometry settings, but the stored
	/// value itself is not clamped. A value of -5 stays -5 here and is read as 0.
	/// </summary>
	[Category("Misc")]
	[Browsable(true)]
	[Bindable(true)]
	public int OptimizationPercent
	{
		[DebuggerStepThrough]
		get
		{
			return (int)GetValue(OptimizationPercentProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(OptimizationPercentProperty, value);
		}
	}

	[Category("Misc")]
	[Browsable(true)]
	[Bindable(true)]
	public Uri? Source
	{
		[DebuggerStepThrough]
		get
		{
			return (Uri)GetValue(SourceProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(SourceProperty, value);
		}
	}

	/// <summary>
	/// When set, this stream is the data that is read, and Source is then only passed on to the
	/// events. This control never closes a stream given here.
	/// </summary>
	public Stream? SourceStream
	{
		[DebuggerStepThrough]
		get
		{
			return (Stream)GetValue(SourceStreamProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(SourceStreamProperty, value);
		}
	}

	[Category("Misc")]
	[Browsable(true)]
	[Bindable(true)]
	public Stretch Stretch
	{
		[DebuggerStepThrough]
		get
		{
			return (Stretch)GetValue(StretchProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(StretchProperty, value);
		}
	}

	[Category("Misc")]
	[Browsable(true)]
	[Bindable(true)]
	public StretchDirection StretchDirection
	{
		[DebuggerStepThrough]
		get
		{
			return (StretchDirection)GetValue(StretchDirectionProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(StretchDirectionProperty, value);
		}
	}

	[Browsable(false)]
	[Bindable(false)]
	public ReaderSvg? InnerReaderSvg { get; protected set; }

	/// <summary>
	/// Null before the first read. It is also null after Source and SourceStream both become null,
	/// because ReadSvg drops the reader then.
	/// </summary>
	[Browsable(false)]
	[Bindable(false)]
	public Image? InnerImage
	{
		get
		{
			if (InnerReaderSvg == null)
			{
				return null;
			}
			return InnerReaderSvg.LastReadImage;
		}
	}

	public bool AutoSize
	{
		[DebuggerStepThrough]
		get
		{
			return (bool)GetValue(AutoSizeProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(AutoSizeProperty, value);
		}
	}

	/// <summary>
	/// Stored in BaseUriHelper.BaseUriProperty, the attached property WPF uses as the base for
	/// relative URIs in markup.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	Uri System.Windows.Markup.IUriContext.BaseUri
	{
		[DebuggerStepThrough]
		get
		{
			return (Uri)GetValue(BaseUriHelper.BaseUriProperty);
		}
		[DebuggerStepThrough]
		set
		{
			SetValue(BaseUriHelper.BaseUriProperty, value);
		}
	}

	/// <summary>
	/// A plain property, not a dependency property, so changing it triggers no read. It takes
	/// effect only on the next ReadSvg.
	/// </summary>
	public ReaderSvg.NamedObjectsSourceType NamedObjectsSource { get; set; } = ReaderSvg.NamedObjectsSourceType.Auto;


	public event EventHandler<SvgFileLoadingEventArgs>? SvgFileLoading;

	public event EventHandler<SvgFileLoadedEventArgs>? SvgFileLoaded;

	static SvgDrawing()
	{
		// Makes themes look up a default style keyed by this type rather than by FrameworkElement.
		FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SvgDrawing), new FrameworkPropertyMetadata(typeof(SvgDrawing)));
		// Each of the four reading callbacks reads again, using the new value plus the current
		// values of the other inputs. Stretch and StretchDirection only remeasure and never read.
		SourceProperty = DependencyProperty.Register("Source", typeof(Uri), typeof(SvgDrawing), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgDrawing svgDrawing = (SvgDrawing)d;
			if (svgDrawing.isInitializing)
			{
				svgDrawing.isReadPending = true;
			}
			else
			{
				Uri uri = (Uri)e.NewValue;
				svgDrawing.ReadSvg(uri, svgDrawing.SourceStream, svgDrawing.OptimizationPercent);
			}
		}));
		SourceStreamProperty = DependencyProperty.Register("SourceStream", typeof(Stream), typeof(SvgDrawing), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgDrawing svgDrawing = (SvgDrawing)d;
			if (svgDrawing.isInitializing)
			{
				svgDrawing.isReadPending = true;
			}
			else
			{
				Stream stream = e.NewValue as Stream;
				svgDrawing.ReadSvg(svgDrawing.Source, stream, svgDrawing.OptimizationPercent);
			}
		}));
		OptimizationPercentProperty = DependencyProperty.Register("OptimizationPercent", typeof(int), typeof(SvgDrawing), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgDrawing svgDrawing = (SvgDrawing)d;
			if (svgDrawing.isInitializing)
			{
				svgDrawing.isReadPending = true;
			}
			else
			{
				int optimizationPercent = (int)e.NewValue;
				svgDrawing.ReadSvg(svgDrawing.Source, svgDrawing.SourceStream, optimizationPercent);
			}
		}));
		StretchDirectionProperty = DependencyProperty.Register("StretchDirection", typeof(StretchDirection), typeof(SvgDrawing), new FrameworkPropertyMetadata(StretchDirection.Both, FrameworkPropertyMetadataOptions.AffectsMeasure));
		StretchProperty = DependencyProperty.Register("Stretch", typeof(Stretch), typeof(SvgDrawing), new FrameworkPropertyMetadata(Stretch.Uniform, FrameworkPropertyMetadataOptions.AffectsMeasure));
		// AutoSize is copied into the reader on every read, so toggling it takes a full read to
		// take effect.
		AutoSizeProperty = DependencyProperty.Register("AutoSize", typeof(bool), typeof(SvgDrawing), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgDrawing svgDrawing = (SvgDrawing)d;
			if (svgDrawing.isInitializing)
			{
				svgDrawing.isReadPending = true;
			}
			else
			{
				svgDrawing.ReadSvg(svgDrawing.Source, svgDrawing.SourceStream, svgDrawing.OptimizationPercent);
			}
		}));
	}

	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return new SvgDrawingAutomationPeer(this);
	}

	[Obsolete("ReadSvg that takes only sourceUri as parameter is obsolete. Use ReadSvg that takes sourceUri and uriStream.")]
	protected virtual void ReadSvg(Uri? sourceUri, int optimizationPercent)
	{
		ReadSvg(sourceUri, null, optimizationPercent);
	}

	/// <summary>
	/// A given SourceStream is read as it is, and Source is opened only when that stream is null.
	/// With neither, the reader is discarded, so layout and rendering show nothing. A failed open
	/// is rethrown, except in the designer, where it is dropped and the placeholder is drawn
	/// instead.
	/// </summary>
	protected virtual void ReadSvg(Uri? sourceUri, Stream? sourceStream, int optimizationPercent)
	{
		if (sourceUri == null && sourceStream == null)
		{
			InnerReaderSvg = null;
			return;
		}
		// The reader is created once and reused for every later read.
		if (InnerReaderSvg == null)
		{
			LicenseRegistrar.EvaluationOverride = false;
			InnerReaderSvg = new ReaderSvg();
		}
		Exception ex = null;
		Stream? openedStream = null;
		if (sourceStream == null)
		{
			try
			{
				// The opener can report an error through its out parameter instead of throwing.
				// Either way ex is set for the rethrow below.
				sourceStream = openedStream = StreamOpener.OpenSourceStream(sourceUri, this, out ex);
			}
			catch (Exception ex2)
			{
				sourceStream = null;
				ex = ex2;
			}
			// Only a stream opened from Source goes to SvgFileLoading. A handler can replace it,
			// and the replacement is read but is not closed here.
			sourceStream = OnSvgFileLoading(sourceUri, sourceStream);
		}
		else if (sourceStream.CanSeek)
		{
			sourceStream.Position = 0; // SourceStream is read again from its start when a setting changes
		}
		using Stream? closedAfterReading = openedStream; // the stream opened here is closed when reading ends
		if (sourceStream != null)
		{
			// For example, 150 becomes 100 and -1 becomes 0 before the geometry settings are
			// built.
			if (optimizationPercent < 0)
			{
				optimizationPercent = 0;
			}
			else if (optimizationPercent > 100)
			{
				optimizationPercent = 100;
			}
			InnerReaderSvg.NamedObjectsSource = NamedObjectsSource;
			InnerReaderSvg.AutoSize = AutoSize;
			GeometrySettings geometrySettings = GeometrySettings.FromOptimizationPercentage(optimizationPercent);
			Image image = InnerReaderSvg.ReadGeometry(sourceStream, geometrySettings);
			OnSvgFileLoaded(sourceUri, image);
		}
		else if (ex != null && !DesignerProperties.GetIsInDesignMode(this))
		{
			throw ex;
		}
	}

	/// <summary>
	/// Returns the stream the handler may have replaced, or the input unchanged when no handler is
	/// attached. svgFileStream is null when opening failed.
	/// </summary>
	protected virtual Stream? OnSvgFileLoading(Uri svgFileUri, Stream? svgFileStream)
	{
		if (this.SvgFileLoading != null)
		{
			SvgFileLoadingEventArgs svgFileLoadingEventArgs = new SvgFileLoadingEventArgs(svgFileUri, svgFileStream, InnerReaderSvg);
			this.SvgFileLoading(this, svgFileLoadingEventArgs);
			return svgFileLoadingEventArgs.SvgFileStream;
		}
		return svgFileStream;
	}

	protected virtual void OnSvgFileLoaded(Uri svgFileUri, Image readSvgFile)
	{
		this.SvgFileLoaded?.Invoke(this, new SvgFileLoadedEventArgs(svgFileUri, readSvgFile, InnerReaderSvg));
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		return LocalMeasureArrange(availableSize);
	}

	/// <summary>
	/// Arrange uses the same scaling as measure, so the final size is recomputed from finalSize
	/// rather than taken as given.
	/// </summary>
	protected override Size ArrangeOverride(Size finalSize)
	{
		return LocalMeasureArrange(finalSize);
	}

	protected override void OnRender(DrawingContext dc)
	{
		// The image is stretched to RenderSize, which layout has already scaled. With nothing
		// loaded, only the designer gets a white box with a light gray border.
		if (InnerImage != null && InnerImage.Source != null)
		{
			dc.DrawImage(InnerImage.Source, new Rect(default(Point), base.RenderSize));
		}
		else if (DesignerProperties.GetIsInDesignMode(this))
		{
			dc.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1.0), new Rect(default(Point), base.RenderSize));
		}
	}

	/// <summary>
	/// Without an image, it asks for nothing when an axis is unbounded and for the whole constraint
	/// when both are bounded. With an image, it scales the source's natural size: 50x50 in 200x100
	/// with Uniform gives 100x100.
	/// </summary>
	private Size LocalMeasureArrange(Size constraint)
	{
		Size result = default(Size);
		if (InnerReaderSvg == null || InnerReaderSvg.LastReadImage == null)
		{
			if (double.IsPositiveInfinity(constraint.Width) || double.IsPositiveInfinity(constraint.Height))
			{
				return result;
			}
			return new Size(constraint.Width, constraint.Height);
		}
		result = new Size(InnerReaderSvg.LastReadImage.Source.Width, InnerReaderSvg.LastReadImage.Source.Height);
		Size zoomFactor2D = GetZoomFactor2D(constraint, result, Stretch, StretchDirection);
		return new Size(result.Width * zoomFactor2D.Width, result.Height * zoomFactor2D.Height);
	}

	/// <summary>
	/// Returns one scale factor per axis. Only Uniform, UniformToFill and Fill scale, and only when
	/// at least one axis is bounded. For 50x50 content in 200x100 the raw factors are 4 and 2: Fill
	/// keeps 4 and 2, Uniform takes the smaller (2, 2) and UniformToFill the larger (4, 4). An
	/// unbounded axis copies the other axis's factor, and a content size of zero gives 0.
	/// </summary>
	private Size GetZoomFactor2D(Size containerSize, Size contentSize, Stretch stretch, StretchDirection stretchDirection)
	{
		bool hasWidth = !double.IsPositiveInfinity(containerSize.Width);
		bool hasHeight = !double.IsPositiveInfinity(containerSize.Height);
		if ((stretch != Stretch.Uniform && stretch != Stretch.UniformToFill && stretch != Stretch.Fill) || (!hasWidth && !hasHeight))
		{
			return new Size(1.0, 1.0);
		}
		double scaleX = ((contentSize.Width == 0.0) ? 0.0 : (containerSize.Width / contentSize.Width));
		double scaleY = ((contentSize.Height == 0.0) ? 0.0 : (containerSize.Height / contentSize.Height));
		if (!hasWidth)
		{
			scaleX = scaleY;
		}
		else if (!hasHeight)
		{
			scaleY = scaleX;
		}
		else
		{
			switch (stretch)
			{
			case Stretch.Fill:
				break;
			case Stretch.Uniform:
				scaleX = scaleY = (scaleX < scaleY) ? scaleX : scaleY;
				break;
			default:
				scaleX = scaleY = (!(scaleX > scaleY)) ? scaleY : scaleX;
				break;
			}
		}
		// With DownOnly a factor of 2 is cut to 1, so content never grows past its natural size.
		// With UpOnly a factor of 0.5 is raised to 1.
		switch (stretchDirection)
		{
		case StretchDirection.UpOnly:
			if (scaleX < 1.0)
			{
				scaleX = 1.0;
			}
			if (scaleY < 1.0)
			{
				scaleY = 1.0;
			}
			break;
		case StretchDirection.DownOnly:
			if (scaleX > 1.0)
			{
				scaleX = 1.0;
			}
			if (scaleY > 1.0)
			{
				scaleY = 1.0;
			}
			break;
		case StretchDirection.Both:
			break;
		}
		return new Size(scaleX, scaleY);
	}

	void System.ComponentModel.ISupportInitialize.BeginInit()
	{
		isInitializing = true;
	}

	/// <summary>
	/// Reads at most once per initialization, using the final values of all properties.
	/// </summary>
	void System.ComponentModel.ISupportInitialize.EndInit()
	{
		isInitializing = false;
		if (isReadPending)
		{
			isReadPending = false;
			ReadSvg(Source, SourceStream, OptimizationPercent);
		}
	}
}
