using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Navigation;

using Cyvivia.Common.ReaderWmf;

namespace Cyvivia.Controls
{
    /// <summary>
    /// Control that can be used to display WMF (Windows meta file) images in WPF applications.
    /// WMF, EMF, WMZ and EMZ formats are supported.
    /// </summary>
    [DefaultProperty("Source")]
    public class WmfViewbox : Viewbox, IUriContext, ISupportInitialize
    {
        /// <summary>
        /// Source Dependency Property
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
                DependencyProperty.Register("Source", typeof(Uri), typeof(WmfViewbox),
                        new FrameworkPropertyMetadata((Uri)null, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnSourcePropertyChanged)));


        /// <summary>
        /// True between ISupportInitialize.BeginInit and EndInit. While it is set, Source changes
        /// are only recorded and the metafile is not read.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool IsBeginInit;
        /// <summary>
        /// Records that Source changed during initialization, so EndInit does one read with the
        /// final Source value instead of one read per change.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool LastParseApplied;



        private ReaderWmf innerReaderWmf;


        /// <summary>
        /// Control that can be used to display WMF (Windows meta file) images in WPF applications.
        /// WMF, EMF, WMZ and EMZ formats are supported.
        /// </summary>
        public WmfViewbox()
            : base()
        {
            IsBeginInit = false;
            LastParseApplied = false;
        }


        /// <summary>
        /// Method is overriden by WPF to create System.Windows.Automation support for this object.
        /// Override of System.Windows.FrameworkElement.OnCreateAutomationPeer() so that WPF will endow a WmfViewboxAutomationPeer to us.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new WmfViewboxAutomationPeer(this);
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
                return (Uri)this.GetValue(WmfViewbox.SourceProperty);
            }

            set
            {
                this.SetValue(WmfViewbox.SourceProperty, value);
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




        #region overrides
        /// <summary>
        /// Runs on every Source change. Inside a BeginInit/EndInit pair the read is postponed, so
        /// it happens once after all properties from the markup are set.
        /// </summary>
        private static void OnSourcePropertyChanged(DependencyObject intDp, DependencyPropertyChangedEventArgs e)
        {
            WmfViewbox wmfd = null;
            wmfd = (WmfViewbox)intDp;
            var uriValue = (Uri)e.NewValue;

            if (wmfd.IsBeginInit)
            {
                wmfd.LastParseApplied = true;
                return;
            }

            var intNewValue = (Uri)e.NewValue;
            wmfd.ReadWmf(intNewValue);
        }

        /// <summary>
        /// Reads WMF file from the specified source.
        /// </summary>
        /// <param name="sourceUri">Wmf image Uri.</param>
        protected virtual void ReadWmf(Uri sourceUri)
        {
            // A null Source clears the shown content. No reader is created and no loading events
            // are raised.
            if (sourceUri == null)
            {
                base.Child = null;
                return;
            }

            // In design mode a failure to open the source is swallowed so the designer keeps
            // working. At run time the recorded open error is rethrown.
            bool boolThrowExceptions;
            if (DesignerProperties.GetIsInDesignMode(this))
                boolThrowExceptions = false;
            else
                boolThrowExceptions = true;


            // The reader is created on the first non-null Source and reused for later reads. A
            // derived class can supply its own through the protected setter before that.
            if (InnerReaderWmf == null)
            {
                LicenseGate.EvaluationOverride = false;
                InnerReaderWmf = new ReaderWmf();
            }

            Exception curException;
            Stream metafileStream;
            // Open errors are caught and kept instead of thrown here, so MetafileLoading handlers
            // still run and can supply a stream when opening failed.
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
            // Handlers may return a different stream, and that one is read. The using declaration
            // above still disposes only the stream that was opened here.
            metafileStream = OnMetafileLoading(sourceUri, metafileStream);

            // A null stream with no recorded exception leaves the previous Child in place.
            if (metafileStream != null)
            {
                Viewbox newContent = InnerReaderWmf.Read(metafileStream);
                // MetafileLoaded is raised before the content is moved, so handlers still see the
                // read Viewbox holding its child.
                OnMetafileLoaded(sourceUri, newContent);

                    // The child is detached from the reader's Viewbox first because a WPF element
                    // can have only one logical parent. Assigning it while still attached would
                    // throw.
                    UIElement child = newContent.Child;
                    newContent.Child = null;                    
                    base.Child = child;
                    InnerReaderWmf = InnerReaderWmf;
               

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
            // Without handlers the opened stream is passed through. With handlers, whatever is
            // left in args.MetafileStream is used, which may be null.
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
        protected virtual void OnMetafileLoaded(Uri metafileUri, Viewbox readMetafile)
        {
            if (MetafileLoaded != null)
            {
                MetafileLoaded(this, new MetafileLoadedEventArgs(metafileUri, readMetafile, InnerReaderWmf));
            }
        }
        #endregion

        #region IUriContext Members

        /// <summary>
        /// Lets the XAML parser hand over the base URI of the markup, stored in the standard
        /// BaseUriHelper.BaseUriProperty.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Uri IUriContext.BaseUri
        {
            get { return (Uri)GetValue(BaseUriHelper.BaseUriProperty); }
            set { SetValue(BaseUriHelper.BaseUriProperty, value); }
        }

        #endregion

        #region ISupportInitialize Members

        void ISupportInitialize.BeginInit()
        {
            IsBeginInit = true;
        }

        void ISupportInitialize.EndInit()
        {
            // The flag is cleared before the pending read so later Source changes read
            // immediately. The pending read uses the current Source, not the value seen during
            // initialization.
            IsBeginInit = false;
            if (LastParseApplied)
            {
                LastParseApplied = false;
                ReadWmf(this.Source);
            }
        }

        #endregion
    }

    /// <summary>
    /// Provides an Automation peer for WmfViewbox.
    /// </summary>
    public class WmfViewboxAutomationPeer : FrameworkElementAutomationPeer
    {
        /// <summary>
        /// Provides an Automation peer for WmfViewbox.
        /// </summary>
        /// <param name="owner">Owner</param>
        public WmfViewboxAutomationPeer(WmfViewbox owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Gets control type for accessibility.
        /// </summary>
        /// <returns>Control type</returns>
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
        {
            // Reported as a Pane because the control only hosts the converted drawing.
            return System.Windows.Automation.Peers.AutomationControlType.Pane;
        }

        /// <summary>
        /// Returns scriptable name for accessibility.
        /// </summary>
        /// <returns>Class name</returns>
        protected override string GetClassNameCore()
        {
            return "WmfViewbox";
        }
    }
}
