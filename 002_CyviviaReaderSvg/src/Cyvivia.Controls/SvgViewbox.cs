/*
 * Hosts an SVG that has been read into WPF elements as the child of a Viewbox, which does the
 * scaling. Changes to Source, SourceStream or AutoSize call ReadSvg with the current values of the
 * others. During initialization these calls are put off to a single read in EndInit. ReadSvg opens
 * or rewinds the stream, lets SvgFileLoading replace an opened stream and reads it with a reused
 * reader. It then moves the result's child into this control and raises SvgFileLoaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Navigation;
using Cyvivia.Common.ReaderSvg;

namespace Cyvivia.Controls;

[DefaultProperty("Source")]
public class SvgViewbox : Viewbox, System.Windows.Markup.IUriContext, System.ComponentModel.ISupportInitialize
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool isInitializing;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool isReadPending;

	public static readonly DependencyProperty SourceProperty;

	public static readonly DependencyProperty SourceStreamProperty;

	public static readonly DependencyProperty AutoSizeProperty;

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
	/// Null until the first read creates the reader. After that it is the reader's dictionary,
	/// which stays even when the sources are cleared.
	/// </summary>
	public Dictionary<string, object>? NamedObjects
	{
		get
		{
			if (InnerReaderSvg == null)
			{
				return null;
			}
			return InnerReaderSvg.NamedObjects;
		}
	}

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
	/// Not a dependency property, so a change applies only at the next read.
	/// </summary>
	public ReaderSvg.NamedObjectsSourceType NamedObjectsSource { get; set; } = ReaderSvg.NamedObjectsSourceType.Auto;


	public ReaderSvg? InnerReaderSvg { get; protected set; }

	public event EventHandler<SvgFileLoadingEventArgs>? SvgFileLoading;

	public event EventHandler<SvgFileLoadedEventArgs>? SvgFileLoaded;

	static SvgViewbox()
	{
		SourceProperty = DependencyProperty.Register("Source", typeof(Uri), typeof(SvgViewbox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgViewbox svgViewbox = (SvgViewbox)d;
			if (svgViewbox.isInitializing)
			{
				svgViewbox.isReadPending = true;
			}
			else
			{
				Uri uri = e.NewValue as Uri;
				svgViewbox.ReadSvg(uri, svgViewbox.SourceStream);
			}
		}));
		SourceStreamProperty = DependencyProperty.Register("SourceStream", typeof(Stream), typeof(SvgViewbox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgViewbox svgViewbox = (SvgViewbox)d;
			if (svgViewbox.isInitializing)
			{
				svgViewbox.isReadPending = true;
			}
			else
			{
				Stream stream = e.NewValue as Stream;
				svgViewbox.ReadSvg(svgViewbox.Source, stream);
			}
		}));
		AutoSizeProperty = DependencyProperty.Register("AutoSize", typeof(bool), typeof(SvgViewbox), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SvgViewbox svgViewbox = (SvgViewbox)d;
			if (svgViewbox.isInitializing)
			{
				svgViewbox.isReadPending = true;
			}
			else
			{
				svgViewbox.ReadSvg(svgViewbox.Source, svgViewbox.SourceStream);
			}
		}));
	}

	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return new SvgViewboxAutomationPeer(this);
	}

	[Obsolete("ReadSvg that takes only sourceUri as parameter is obsolete. Use ReadSvg that takes sourceUri and uriStream.")]
	protected virtual void ReadSvg(Uri? sourceUri)
	{
		ReadSvg(sourceUri, null);
	}

	/// <summary>
	/// With neither source set, only the shown child is cleared. The reader stays, and so does
	/// NamedObjects.
	/// </summary>
	protected virtual void ReadSvg(Uri? sourceUri, Stream? sourceStream)
	{
		if (sourceUri == null && sourceStream == null)
		{
			base.Child = null;
			return;
		}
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
				sourceStream = openedStream = StreamOpener.OpenSourceStream(sourceUri, this, out ex);
			}
			catch (Exception ex2)
			{
				sourceStream = null;
				ex = ex2;
			}
			// Only a stream opened from Source goes through SvgFileLoading. A stream a handler
			// puts in its place is read but is not closed by this method.
			sourceStream = OnSvgFileLoading(sourceUri, sourceStream);
		}
		else if (sourceStream.CanSeek)
		{
			sourceStream.Position = 0; // SourceStream is read again from its start when a setting changes
		}
		using Stream? closedAfterReading = openedStream; // the stream opened here is closed when reading ends
		if (sourceStream != null)
		{
			InnerReaderSvg.NamedObjectsSource = NamedObjectsSource;
			InnerReaderSvg.AutoSize = AutoSize;
			// The returned element already holds the drawing as its child. The child is detached
			// first because a WPF element can have only one parent. The emptied Viewbox is then
			// passed to SvgFileLoaded.
			Viewbox viewbox = InnerReaderSvg.Read(sourceStream);
			UIElement child = viewbox.Child;
			viewbox.Child = null;
			base.Child = child;
			OnSvgFileLoaded(sourceUri, viewbox);
		}
		else if (ex != null && !DesignerProperties.GetIsInDesignMode(this))
		{
			throw ex;
		}
	}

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

	protected virtual void OnSvgFileLoaded(Uri svgFileUri, Viewbox readSvgFile)
	{
		this.SvgFileLoaded?.Invoke(this, new SvgFileLoadedEventArgs(svgFileUri, readSvgFile, InnerReaderSvg));
	}

	void System.ComponentModel.ISupportInitialize.BeginInit()
	{
		isInitializing = true;
	}

	/// <summary>
	/// Reads once with the final Source and SourceStream if either of them or AutoSize changed
	/// during initialization.
	/// </summary>
	void System.ComponentModel.ISupportInitialize.EndInit()
	{
		isInitializing = false;
		if (isReadPending)
		{
			isReadPending = false;
			ReadSvg(Source, SourceStream);
		}
	}
}
