using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Navigation;

using Cyvivia.Common.ReaderWmf;
using Cyvivia.Common.ReaderSvg;

namespace Cyvivia.Controls
{
    /// <summary>
    /// Control that can be used to display WMF (Windows meta file) images in WPF applications.
    /// WMF, EMF, WMZ and EMZ formats are supported.
    /// </summary>
    [DefaultProperty("Source")]
    public class WmfDrawing : FrameworkElement, IUriContext, ISupportInitialize
    {
        /// <summary>
        /// Source Dependency Property
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
                DependencyProperty.Register("Source", typeof(Uri), typeof(WmfDrawing),
                        new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnSourcePropertyChanged)));

        /// <summary>
        /// OptimizationPercent Dependency Property
        /// </summary>
        public static readonly DependencyProperty OptimizationPercentProperty =
                DependencyProperty.Register("OptimizationPercent", typeof(int), typeof(WmfDrawing),
                        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnOptimizationPercentPropertyChanged)));

        /// <summary>
        /// StretchDirection Dependency Property
        /// </summary>
        public static readonly DependencyProperty StretchDirectionProperty = 
                DependencyProperty.Register("StretchDirection", typeof(StretchDirection), typeof(WmfDrawing),
                        new FrameworkPropertyMetadata(StretchDirection.Both, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Stretch Dependency Property
        /// </summary>
        public static readonly DependencyProperty StretchProperty =
                DependencyProperty.Register("Stretch", typeof(Stretch), typeof(WmfDrawing),
                        new FrameworkPropertyMetadata(Stretch.Uniform, FrameworkPropertyMetadataOptions.AffectsMeasure));


        /// <summary>
        /// Created on the first read and reused afterwards; set back to null when Source becomes
        /// null.
        /// </summary>
        private ReaderWmf innerReaderWmf;


        /// <summary>
        /// IsBeginInit is true between ISupportInitialize.BeginInit and EndInit. LastParseApplied
        /// records that Source or OptimizationPercent changed in that window, so EndInit reads once
        /// with the final values instead of once per property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool IsBeginInit;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool LastParseApplied;


        /// <summary>
        /// Control that can be used to display WMF (Windows meta file) images in WPF applications.
        /// WMF, EMF, WMZ and EMZ formats are supported.
        /// </summary>
        public WmfDrawing()
            : base()
        {
            IsBeginInit = false;
            LastParseApplied = false;
        }

        static WmfDrawing()
        {
            // Points the default style lookup at WmfDrawing, so a theme style keyed by this type
            // applies instead of the FrameworkElement one.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(WmfDrawing), new FrameworkPropertyMetadata(typeof(WmfDrawing)));
        }


        /// <summary>
        /// Method is overriden by WPF to create System.Windows.Automation support for this object.
        /// Override of System.Windows.FrameworkElement.OnCreateAutomationPeer() so that WPF will endow a WmfDrawingAutomationPeer to us.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new WmfDrawingAutomationPeer(this);
        }


        /// <summary>
        /// Define the optimization percents used when the Geometry is read from the stream.
        /// </summary>
        [Category("Misc")]
        [Browsable(true)]
        [Bindable(true)]
        public int OptimizationPercent
        {
            get
            {
                return (int)this.GetValue(WmfDrawing.OptimizationPercentProperty);
            }

            set
            {
                this.SetValue(WmfDrawing.OptimizationPercentProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets source
        /// </summary>
        [Category("Misc")]
        [Browsable(true)]
        [Bindable(true)]
        public Uri Source
        {
            get
            {
                return (Uri)this.GetValue(WmfDrawing.SourceProperty);
            }

            set
            {
                this.SetValue(WmfDrawing.SourceProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets Stretch indicating how this element should stretch to fill its allocated size
        /// </summary>
        [Category("Misc")]
        [Browsable(true)]
        [Bindable(true)]
        public Stretch Stretch
        {
            get
            {
                return (Stretch)this.GetValue(WmfDrawing.StretchProperty);
            }
            set
            {
                this.SetValue(WmfDrawing.StretchProperty, value);
            }
        }

        /// <summary>
        /// Getter/setter for StretchDirection
        /// </summary>
        [Category("Misc")]
        [Browsable(true)]
        [Bindable(true)]
        public StretchDirection StretchDirection
        {
            get
            {
                return (StretchDirection)GetValue(WmfDrawing.StretchDirectionProperty);
            }
            set
            {
                SetValue(WmfDrawing.StretchDirectionProperty, value);
            }
        }


        /// <summary>
        /// Event is called when one of the ReadFunctions is called.
        /// This event allows user to preprocess the stream.
        /// It can change the Stream or can update th Stream property in MetafileLoadingEventArgs.
        /// </summary>
        public event EventHandler<MetafileLoadingEventArgs> MetafileLoading;

        /// <summary>
        /// Event is called when one of the ReadFunctions is called.
        /// </summary>
        public event EventHandler<MetafileLoadedEventArgs> MetafileLoaded;


        /// <summary>
        /// ReaderWmf class is used to load WMF, EMF, WMZ or EMZ file.
        /// Property can be used to read the Optimization percent or to excess methods for reading.
        /// </summary>
        [Browsable(false)]
        [Bindable(false)]
        public ReaderWmf InnerReaderWmf
        {
            get
            {
                return innerReaderWmf;
            }

            protected set
            {
                innerReaderWmf = value;
            }
        }

        /// <summary>
        /// Property is mapped from ReaderWmf internal image.
        /// </summary>
        [Browsable(false)]
        [Bindable(false)]
        public Image InnerImage
        {
            get
            {
                if (InnerReaderWmf == null)
                    return null;

                return InnerReaderWmf.LastReadImage;
            }
        }

        #region overrides

        /// <summary>
        /// Re-reads the current Source with the new percentage. Clamping to 0..100 happens in
        /// ReadWmf.
        /// </summary>
        private static void OnOptimizationPercentPropertyChanged(DependencyObject intDp, DependencyPropertyChangedEventArgs e)
        {
            WmfDrawing wmfd = null;
            wmfd = (WmfDrawing)intDp;

            if (wmfd.IsBeginInit)
            {
                wmfd.LastParseApplied = true;
                return;
            }

            var intNewValue = (int)e.NewValue;
            wmfd.ReadWmf(wmfd.Source, intNewValue);
        }

        /// <summary>
        /// Every Source change reads the metafile at once, unless initialization is in progress.
        /// </summary>
        private static void OnSourcePropertyChanged(DependencyObject intDp, DependencyPropertyChangedEventArgs e)
        {
            WmfDrawing wmfd = null;
            wmfd = (WmfDrawing)intDp;

            if (wmfd.IsBeginInit)
            {
                wmfd.LastParseApplied = true;
                return;
            }

            var intNewValue = (Uri)e.NewValue;
            wmfd.ReadWmf(intNewValue, wmfd.OptimizationPercent);
        }


        /// <summary>
        /// ReadWmf
        /// </summary>
        /// <param name="sourceUri"></param>
        /// <param name="optimizationPercent"></param>
        protected virtual void ReadWmf(Uri sourceUri, int optimizationPercent)
        {
            // A null Source drops the reader, so InnerImage becomes null and OnRender draws
            // nothing, or the placeholder in design mode.
            if (sourceUri == null)
            {
                InnerReaderWmf = null;
                return;
            }

            bool boolThrowExceptions;
            // In the designer an unreadable source must not throw, so errors are swallowed there
            // and rethrown only at run time.
            if (DesignerProperties.GetIsInDesignMode(this))
                boolThrowExceptions = false;
            else
                boolThrowExceptions = true;


            if (InnerReaderWmf == null)
            {
                LicenseGate.EvaluationOverride = false;
                InnerReaderWmf = new ReaderWmf();
            }

            Exception curException;
            Stream metafileStream;
            // Exceptions from opening are captured instead of propagating, so the MetafileLoading
            // handlers still run with a null stream and can supply one of their own.
            try
            {
                metafileStream = StreamOpener.OpenSourceStream(sourceUri, this, out curException);
            }
            catch (Exception ex)
            {
                metafileStream = null;
                curException = ex;
            }

            using Stream openedStream = metafileStream; // the stream opened here is closed when reading ends
            // The using above disposes the stream opened here when the method ends, even when a
            // handler substitutes another. A substituted stream is left to whoever created it.
            metafileStream = OnMetafileLoading(sourceUri, metafileStream);

            // With no stream, nothing is read and the previous image stays in place. The captured
            // exception is rethrown only outside design mode.
            if (metafileStream != null)
            {
                int intNewOptimizationPercent = optimizationPercent;
                // Out-of-range values are clamped, not rejected: 150 reads as 100 and -5 as 0.
                if (intNewOptimizationPercent < 0) intNewOptimizationPercent = 0;
                else if (intNewOptimizationPercent > 100) intNewOptimizationPercent = 100;

                GeometrySettings settings = GeometrySettings.FromOptimizationPercentage(intNewOptimizationPercent);
                Image newImage = InnerReaderWmf.ReadGeometry(metafileStream, settings);

                OnMetafileLoaded(sourceUri, newImage);
            }
            else if (boolThrowExceptions && curException != null)
                throw curException;
        }

        /// <summary>
        /// OnMetafileLoading
        /// </summary>
        /// <param name="metafileUri"></param>
        /// <param name="metafileStream"></param>
        /// <returns></returns>
        protected virtual Stream OnMetafileLoading(Uri metafileUri, Stream metafileStream)
        {
            // Handlers see the stream in the args and may replace it or set it to null. The
            // returned value is what ReadWmf reads.
            if (MetafileLoading != null)
            {
                MetafileLoadingEventArgs args = new MetafileLoadingEventArgs(metafileUri, metafileStream, InnerReaderWmf);
                MetafileLoading(this, args);

                return args.MetafileStream;
            }

            return metafileStream;
        }

        /// <summary>
        /// OnMetafileLoaded
        /// </summary>
        /// <param name="metafileUri"></param>
        /// <param name="readMetafile"></param>
        protected virtual void OnMetafileLoaded(Uri metafileUri, Image readMetafile)
        {
            if (MetafileLoaded != null)
            {
                // The args carry the image returned by ReadGeometry and the reader that produced
                // it.
                MetafileLoaded(this, new MetafileLoadedEventArgs(metafileUri, readMetafile, InnerReaderWmf));
            }
        }


        /// <summary>
        /// Computes the size that the UserControl will request from layout during arrange.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // Arrange uses the same sizing rules as measure, so the rendered size follows Stretch
            // against the final slot rather than simply filling it.
            return CalculateDesiredSize(arrangeSize);
        }

        /// <summary>
        /// MeasureOverride
        /// </summary>
        /// <param name="constraint"></param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size constraint)
        {
            return CalculateDesiredSize(constraint);
        }


        /// <summary>
        /// OnRender override
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            // The image is stretched to RenderSize, so the aspect ratio on screen comes from the
            // size chosen in CalculateDesiredSize.
            if (InnerImage != null && InnerImage.Source != null)
                dc.DrawImage(InnerImage.Source, new Rect(new Point(), RenderSize));
            else if (DesignerProperties.GetIsInDesignMode(this))
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1), new Rect(new Point(), RenderSize));
        }
        #endregion

        #region CalculateDesiredSize(Size constraint)

        /// <summary>
        /// Without an image the element takes the whole constraint, or 0 x 0 if either side is
        /// unbounded. With an image its natural size is scaled: a 200 x 100 image in a 100 x 100
        /// slot with Uniform gives a scale of 0.5 and a desired size of 100 x 50.
        /// </summary>
        private Size CalculateDesiredSize(Size constraint)
        {
            Size desiredSize;

            desiredSize = new Size();
            if (InnerReaderWmf == null || InnerReaderWmf.LastReadImage == null)
            {
                if (double.IsPositiveInfinity(constraint.Width) || double.IsPositiveInfinity(constraint.Height))
                    return desiredSize; // Return size 0

                return new Size(constraint.Width, constraint.Height);
            }

            desiredSize = new Size(InnerReaderWmf.LastReadImage.Source.Width, InnerReaderWmf.LastReadImage.Source.Height);

            Size newScale = GetScaleSizeByConditions(constraint, desiredSize, this.Stretch, this.StretchDirection);

            return new Size(desiredSize.Width * newScale.Width,
                            desiredSize.Height * newScale.Height);
        }

        /// <summary>
        /// Returns per-axis scale factors. Stretch.None leaves both at 1, and so does a space
        /// unbounded on both axes. An empty content side gives a scale of 0 on that axis.
        /// </summary>
        private Size GetScaleSizeByConditions(Size availableSize, Size contentSize, Stretch stretch, StretchDirection stretchDirection)
        {
            double scaleX = 1.0;
            double scaleY = 1.0;

            bool isConstrainedWidth = !double.IsPositiveInfinity(availableSize.Width);
            bool isConstrainedHeight = !double.IsPositiveInfinity(availableSize.Height);

            if ((stretch == Stretch.Uniform || stretch == Stretch.UniformToFill || stretch == Stretch.Fill) &&
                (isConstrainedWidth || isConstrainedHeight))
            {
                // Compute scaling factors for both axes
                scaleX = (contentSize.Width == 0) ? 0.0 : (availableSize.Width / contentSize.Width);
                scaleY = (contentSize.Height == 0) ? 0.0 : (availableSize.Height / contentSize.Height);

                // With only one axis bounded, that axis's factor is used for both, so even Fill
                // keeps the aspect ratio here.
                if (!isConstrainedWidth)
                    scaleX = scaleY;
                else if (!isConstrainedHeight)
                    scaleY = scaleX;
                else
                {
                    // If not preserving aspect ratio, then just apply transform to fit
                    switch (stretch)
                    {
                        case Stretch.Uniform:       // Find minimum scale that we use for both axes
                            double minscale = scaleX < scaleY ? scaleX : scaleY;
                            scaleY = scaleX = minscale;
                            break;

                        case Stretch.UniformToFill: // Find maximum scale that we use for both axes
                            double maxscale = scaleX > scaleY ? scaleX : scaleY;
                            scaleY = scaleX = maxscale;
                            break;
                    }
                }
            }

            // Applied after the stretch choice: with UpOnly a 0.5 factor becomes 1, and with
            // DownOnly a 2 becomes 1.
            switch (stretchDirection)
            {
                case StretchDirection.UpOnly:
                    if (scaleX < 1.0) scaleX = 1.0;
                    if (scaleY < 1.0) scaleY = 1.0;
                    break;

                case StretchDirection.DownOnly:
                    if (scaleX > 1.0) scaleX = 1.0;
                    if (scaleY > 1.0) scaleY = 1.0;
                    break;
            }

            return new Size(scaleX, scaleY);
        }

        #endregion


        #region IUriContext Members

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Uri IUriContext.BaseUri
        {
            // The value is stored in BaseUriHelper.BaseUriProperty rather than in a field; XAML
            // loading sets it through IUriContext.
            get { return (Uri)GetValue(BaseUriHelper.BaseUriProperty); }
            set { SetValue(BaseUriHelper.BaseUriProperty, value); }
        }

        #endregion

        #region ISupportInitialize Members

        void ISupportInitialize.BeginInit()
        {
            IsBeginInit = true;
        }

        /// <summary>
        /// The flag is cleared before reading, so change callbacks fired by later property sets
        /// read at once again.
        /// </summary>
        void ISupportInitialize.EndInit()
        {
            IsBeginInit = false;
            if (LastParseApplied)
            {
                LastParseApplied = false;
                ReadWmf(this.Source, this.OptimizationPercent);
            }
        }

        #endregion
    }






    /// <summary>
    /// Provides an Automation peer for WmfDrawing.
    /// </summary>
    public class WmfDrawingAutomationPeer : FrameworkElementAutomationPeer
    {
        /// <summary>
        /// Provides an Automation peer for WmfDrawing.
        /// </summary>
        /// <param name="owner">Owner</param>
        public WmfDrawingAutomationPeer(WmfDrawing owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Gets control type for accessibility.
        /// </summary>
        /// <returns>Control type</returns>
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
        {
            // Reported to UI Automation clients as a Pane, with the fixed class name "WmfDrawing".
            return System.Windows.Automation.Peers.AutomationControlType.Pane;
        }

        /// <summary>
        /// Returns scriptable name for accessibility.
        /// </summary>
        /// <returns>Class name</returns>
        protected override string GetClassNameCore()
        {
            return "WmfDrawing";
        }
    }
}
