/*
 * Draws a scrolling real-time chart. Each data series is a Polyline on mMainCanvas: new points
 * enter at the right edge, and a DispatcherTimer shifts everything left by the time elapsed since
 * the previous shift, dropping points once they leave the left edge. Every series keeps a raw
 * value list parallel to its points, and a point's Y is the mean of up to ten recent raw values,
 * so a range change can recompute Y from the stored values. Conversions between graph units and
 * canvas pixels depend on the Min/Max properties and the canvas's actual size, so grid lines,
 * points and labels are rebuilt when the ranges change and rescaled when the canvas resizes.
 * Property callbacks, collection-change handlers, the timer and the public data methods all work
 * on the shared mDataSerieMap, the two grid-line lists and mLastUpdate.
 */
namespace VelroZa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Threading;

    public partial class RealTimeGraph : UserControl
    {
        /// <summary>
        /// Pairs a series' Polyline with its raw samples. Values[i] is the unaveraged sample behind
        /// Line.Points[i]. Appending, pruning and clearing change both lists together, and the code
        /// that rewrites Y by index relies on the two counts staying equal.
        /// </summary>
        private class DataSerieImp
        {
            public readonly Polyline Line;
            public readonly List<double> Values;

            public DataSerieImp(Polyline aLine, List<double> aValues)
            {
                Line = aLine;
                Values = aValues;
            }
        }

        /// <summary>
        /// Both axes default to the range 0 to 100. The coerce callbacks clamp a new Min to the
        /// current Max and a new Max to the current Min, so setting either does not make the span
        /// negative. A change on an axis rebuilds that axis' grid lines and labels.
        /// </summary>
        public static readonly DependencyProperty HorizontalMinProperty =
            DependencyProperty.Register("HorizontalMin", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(0.0, OnHorizontalMinChanged, CoerceHorizontalMin));
        public static readonly DependencyProperty HorizontalMaxProperty =
            DependencyProperty.Register("HorizontalMax", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(100.0, OnHorizontalMaxChanged, CoerceHorizontalMax));

        public static readonly DependencyProperty VerticalMinProperty =
            DependencyProperty.Register("VerticalMin", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(0.0, OnVerticalMinChanged, CoerceVerticalMin));
        public static readonly DependencyProperty VerticalMaxProperty =
            DependencyProperty.Register("VerticalMax", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(100.0, OnVerticalMaxChanged, CoerceVerticalMax));

        /// <summary>
        /// Milliseconds between timer ticks. It is also the divisor when elapsed time is turned
        /// into scroll distance, so the scroll speed is TimeStepSize / TimeStepInterval graph units
        /// per millisecond. With the defaults 20 and 1, the graph moves one unit every 20 ms, which
        /// is 50 units per second.
        /// </summary>
        private static DependencyProperty TimeStepIntervalProperty =
            DependencyProperty.Register("TimeStepInterval", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(20.0, OnTimeStepIntervalChanged));
        /// <summary>
        /// Graph units advanced per TimeStepInterval of elapsed time. It has no change callback and
        /// is read again on every shift, so a new value takes effect at the next tick.
        /// </summary>
        private static DependencyProperty TimeStepSizeProperty =
            DependencyProperty.Register("TimeStepSize", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(1.0));

        /// <summary>
        /// Assigning a different collection goes through OnDataSeriesChanged, which detaches the
        /// old collection's series and attaches the new one's.
        /// </summary>
        public static readonly DependencyProperty DataSeriesProperty =
            DependencyProperty.Register("DataSeries", typeof(ObservableCollection<DataSerieInfo>), typeof(RealTimeGraph),
                new PropertyMetadata(null, OnDataSeriesChanged));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(RealTimeGraph),
                new PropertyMetadata(Brushes.Transparent));
        /// <summary>
        /// Turning the grid on or off rebuilds both sets of grid lines from scratch. The same
        /// happens when animation is switched, which also returns the moving vertical lines to
        /// their starting positions.
        /// </summary>
        public static readonly DependencyProperty BackgroundGridEnabledProperty =
            DependencyProperty.Register("BackgroundGridEnabled", typeof(bool), typeof(RealTimeGraph),
                new PropertyMetadata(true, OnBackgroundGridEnabledChanged));
        public static readonly DependencyProperty BackgroundGridAnimatedProperty =
            DependencyProperty.Register("BackgroundGridAnimated", typeof(bool), typeof(RealTimeGraph),
                new PropertyMetadata(true, OnBackgroundGridAnimatedChanged));
        /// <summary>
        /// The horizontal step spaces the vertical lines along X, and the vertical step spaces the
        /// horizontal lines along Y. Each step change rebuilds only the set it spaces.
        /// </summary>
        public static readonly DependencyProperty BackgroundGridHorizontalStepProperty =
            DependencyProperty.Register("BackgroundGridHorizontalStep", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(10.0, OnBackgroundGridHorizontalStepChanged));
        public static readonly DependencyProperty BackgroundGridVerticalStepProperty =
            DependencyProperty.Register("BackgroundGridVerticalStep", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(10.0, OnBackgroundGridVerticalStepChanged));
        /// <summary>
        /// The stroke, thickness and snapping properties have no callbacks. Every grid line binds
        /// one-way to them when it is built, so a change reaches existing lines through those
        /// bindings.
        /// </summary>
        public static readonly DependencyProperty BackgroundGridHorizontalLinesStrokeProperty =
            DependencyProperty.Register("BackgroundGridHorizontalLinesStroke", typeof(Brush), typeof(RealTimeGraph),
                new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public static readonly DependencyProperty BackgroundGridVerticalLinesStrokeProperty =
            DependencyProperty.Register("BackgroundGridVerticalLinesStroke", typeof(Brush), typeof(RealTimeGraph),
                new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public static readonly DependencyProperty BackgroundGridHorizontalLinesThicknessProperty =
            DependencyProperty.Register("BackgroundGridHorizontalLinesThickness", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(1.0));
        public static readonly DependencyProperty BackgroundGridVerticalLinesThicknessProperty =
            DependencyProperty.Register("BackgroundGridVerticalLinesThickness", typeof(double), typeof(RealTimeGraph),
                new PropertyMetadata(1.0));
        public static readonly DependencyProperty BackgroundGridHorizontalLinesSnapsToDevicePixelsProperty =
            DependencyProperty.Register("BackgroundGridHorizontalLinesSnapsToDevicePixels", typeof(bool), typeof(RealTimeGraph),
                new PropertyMetadata(true));
        public static readonly DependencyProperty BackgroundGridVerticalLinesSnapsToDevicePixelsProperty =
            DependencyProperty.Register("BackgroundGridVerticalLinesSnapsToDevicePixels", typeof(bool), typeof(RealTimeGraph),
                new PropertyMetadata(true));

        /// <summary>
        /// Each label is drawn at its Value in graph units. A collection is rendered only while its
        /// Enabled flag is true, and both flags default to false.
        /// </summary>
        public static readonly DependencyProperty VerticalLabelsProperty =
            DependencyProperty.Register("VerticalLabels", typeof(ObservableCollection<TLabelInfo>), typeof(RealTimeGraph),
                new PropertyMetadata(null, OnVerticalLabelsChanged));
        public static readonly DependencyProperty HorizontalLabelsProperty =
            DependencyProperty.Register("HorizontalLabels", typeof(ObservableCollection<TLabelInfo>), typeof(RealTimeGraph),
                new PropertyMetadata(null, OnHorizontalLabelsChanged));

        private static DependencyProperty VerticalLabelsEnabledProperty =
            DependencyProperty.Register("VerticalLabelsEnabled", typeof(bool), typeof(RealTimeGraph),
                new PropertyMetadata(false, OnVerticalLabelsEnabledChanged));
        private static DependencyProperty HorizontalLabelsEnabledProperty =
            DependencyProperty.Register("HorizontalLabelsEnabled", typeof(bool), typeof(RealTimeGraph),
                new PropertyMetadata(false, OnHorizontalLabelsEnabledChanged));

        /// <summary>
        /// Moving a label strip swaps grid rows or columns in the location callbacks. The label
        /// canvases and mCanvasBorder are only repositioned, never recreated.
        /// </summary>
        public static readonly DependencyProperty VerticalLabelsLocationProperty =
            DependencyProperty.Register("VerticalLabelsLocation", typeof(EHorizontalSide), typeof(RealTimeGraph),
                new PropertyMetadata(EHorizontalSide.Left, OnVerticalLabelsLocationChanged));
        public static readonly DependencyProperty HorizontalLabelsLocationProperty =
                DependencyProperty.Register("HorizontalLabelsLocation", typeof(EVerticalSide), typeof(RealTimeGraph),
                    new PropertyMetadata(EVerticalSide.Bottom, OnHorizontalLabelsLocationChanged));

        /// <summary>
        /// Top/Bottom chooses the row for the horizontal labels, and Right/Left chooses the column
        /// for the vertical labels.
        /// </summary>
        public enum EVerticalSide { Top, Bottom };
        public enum EHorizontalSide { Right, Left };

        /// <summary>
        /// Vertical lines are kept in left-to-right order so the animation can move the first line
        /// to the end. Horizontal lines are kept in index order, where index 0 sits at VerticalMin,
        /// the bottom edge.
        /// </summary>
        private LinkedList<Line> mBackgroundGridVLines = new LinkedList<Line>();
        private LinkedList<Line> mBackgroundGridHLines = new LinkedList<Line>();

        /// <summary>
        /// Keyed by the series object the caller supplied. Legend entries are not stored here;
        /// RemoveDataSerie finds them through their Tag.
        /// </summary>
        private Dictionary<DataSerieInfo, DataSerieImp> mDataSerieMap = new Dictionary<DataSerieInfo, DataSerieImp>();

        private DispatcherTimer mTimer = new DispatcherTimer();
        /// <summary>
        /// DateTime.MinValue means no shift has happened yet. The first Update only stamps the
        /// time, and every later shift is measured from this stamp.
        /// </summary>
        private DateTime mLastUpdate;

        /// <summary>
        /// Setting the three collections below runs their change callbacks, which create series and
        /// labels. The grid is built after them, and then the timer is configured.
        /// </summary>
        public RealTimeGraph()
        {
            InitializeComponent();

            mLastUpdate = DateTime.MinValue;

            // OnDataSeriesChanged hooks this collection's CollectionChanged, so series that
            // callers add later are mirrored onto the canvas.
            DataSeries = new ObservableCollection<DataSerieInfo>();
            VerticalLabels = new ObservableCollection<TLabelInfo>();
            HorizontalLabels = new ObservableCollection<TLabelInfo>();

            // These lines are built before layout, while the canvas size is still zero, so every
            // line is placed at pixel 0. mMainCanvas_SizeChanged recomputes their positions from
            // graph values when the previous size was zero.
            ResetHLines();
            ResetVLines();

            VerticalLabels.CollectionChanged += OnVerticalLabelCollectionChanged;
            HorizontalLabels.CollectionChanged += OnHorizontalLabelCollectionChanged;

            // The interval callback only fires on a change, so the default interval is copied into
            // the timer here.
            mTimer.Interval = TimeSpan.FromMilliseconds(TimeStepInterval);
            // Each tick shifts by the real elapsed time, so a late tick moves the graph further
            // instead of slowing the scroll.
            mTimer.Tick += (object o, EventArgs e) => { Update(); };
            mTimer.Start();
            // Stopped while the control is out of the visual tree, so a closed window's timer
            // neither ticks nor keeps the control alive.
            Loaded += (object o, RoutedEventArgs e) => { mTimer.Start(); };
            Unloaded += (object o, RoutedEventArgs e) => { mTimer.Stop(); };
        }

        /// <summary>
        /// The CLR wrappers only call GetValue and SetValue. Bindings and styles set the value
        /// without going through them, so any logic belongs in the registered callbacks.
        /// </summary>
        public double HorizontalMin
        {
            get
            {
                return (double)GetValue(HorizontalMinProperty);
            }

            set
            {
                SetValue(HorizontalMinProperty, value);
            }
        }

        /// <summary>
        /// Each static callback casts the owner and forwards to the instance overload of the same
        /// name. The same pattern is used for every property below.
        /// </summary>
        private static void OnHorizontalMinChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnHorizontalMinChanged(e);
        }

        private void OnHorizontalMinChanged(DependencyPropertyChangedEventArgs e)
        {
            OnHorizontalSizeChanged(e);
        }

        /// <summary>
        /// Example: with HorizontalMax at 100, setting HorizontalMin to 150 stores 100, which gives
        /// a HorizontalSize of zero.
        /// </summary>
        private static object CoerceHorizontalMin(DependencyObject d, object value)
        {
            RealTimeGraph graph = (RealTimeGraph)d;
            double min = (double)value;
            if (min > graph.HorizontalMax)
            {
                return graph.HorizontalMax;
            }
            return value;
        }

        public double HorizontalMax
        {
            get
            {
                return (double)GetValue(HorizontalMaxProperty);
            }

            set
            {
                SetValue(HorizontalMaxProperty, value);
            }
        }

        private static void OnHorizontalMaxChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnHorizontalMaxChanged(e);
        }

        private void OnHorizontalMaxChanged(DependencyPropertyChangedEventArgs e)
        {
            OnHorizontalSizeChanged(e);
        }

        /// <summary>
        /// Example: with HorizontalMin at 20, setting HorizontalMax to 5 stores 20.
        /// </summary>
        private static object CoerceHorizontalMax(DependencyObject d, object value)
        {
            RealTimeGraph graph = (RealTimeGraph)d;
            double max = (double)value;
            if (max < graph.HorizontalMin)
            {
                return graph.HorizontalMin;
            }
            return value;
        }

        public double VerticalMin
        {
            get
            {
                return (double)GetValue(VerticalMinProperty);
            }

            set
            {
                SetValue(VerticalMinProperty, value);
            }
        }

        private static void OnVerticalMinChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnVerticalMinChanged(e);
        }

        private void OnVerticalMinChanged(DependencyPropertyChangedEventArgs e)
        {
            OnVerticalSizeChanged(e);
        }

        /// <summary>
        /// Same clamp as the horizontal pair: a new VerticalMin above VerticalMax is stored as
        /// VerticalMax.
        /// </summary>
        private static object CoerceVerticalMin(DependencyObject d, object value)
        {
            RealTimeGraph graph = (RealTimeGraph)d;
            double min = (double)value;
            if (min > graph.VerticalMax)
            {
                return graph.VerticalMax;
            }
            return value;
        }

        public double VerticalMax
        {
            get
            {
                return (double)GetValue(VerticalMaxProperty);
            }

            set
            {
                SetValue(VerticalMaxProperty, value);
            }
        }

        private static void OnVerticalMaxChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnVerticalMaxChanged(e);
        }

        private void OnVerticalMaxChanged(DependencyPropertyChangedEventArgs e)
        {
            OnVerticalSizeChanged(e);
        }

        /// <summary>
        /// A new VerticalMax below VerticalMin is stored as VerticalMin.
        /// </summary>
        private static object CoerceVerticalMax(DependencyObject d, object value)
        {
            RealTimeGraph graph = (RealTimeGraph)d;
            double max = (double)value;
            if (max < graph.VerticalMin)
            {
                return graph.VerticalMin;
            }
            return value;
        }

        public double TimeStepInterval
        {
            get
            {
                return (double)GetValue(TimeStepIntervalProperty);
            }

            set
            {
                SetValue(TimeStepIntervalProperty, value);
            }
        }

        private static void OnTimeStepIntervalChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnTimeStepIntervalChanged(e);
        }

        /// <summary>
        /// Only the tick period changes here. The scroll distance formula reads TimeStepInterval
        /// directly on every shift.
        /// </summary>
        private void OnTimeStepIntervalChanged(DependencyPropertyChangedEventArgs e)
        {
            mTimer.Interval = TimeSpan.FromMilliseconds((double)e.NewValue);
        }

        public double TimeStepSize
        {
            get
            {
                return (double)GetValue(TimeStepSizeProperty);
            }

            set
            {
                SetValue(TimeStepSizeProperty, value);
            }
        }

        public ObservableCollection<DataSerieInfo> DataSeries
        {
            get
            {
                return (ObservableCollection<DataSerieInfo>)GetValue(DataSeriesProperty);
            }

            set
            {
                SetValue(DataSeriesProperty, value);
            }
        }

        private static void OnDataSeriesChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnDataSeriesChanged(e);
        }

        /// <summary>
        /// The old collection is released before the new one is attached. A series present in both
        /// collections is removed and re-added, so it gets a new empty polyline and loses its drawn
        /// points. Each series may appear only once in the new collection, because AddDataSerie
        /// uses Dictionary.Add, which throws on a duplicate key.
        /// </summary>
        private void OnDataSeriesChanged(DependencyPropertyChangedEventArgs e)
        {
            ObservableCollection<DataSerieInfo> oldData = e.OldValue as ObservableCollection<DataSerieInfo>;
            ObservableCollection<DataSerieInfo> newData = e.NewValue as ObservableCollection<DataSerieInfo>;

            if (oldData != null)
            {
                oldData.CollectionChanged -= OnDataSeriesCollectionChanged;
                foreach (DataSerieInfo serie in oldData)
                {
                    RemoveDataSerie(serie);
                }
            }

            if (newData != null)
            {
                newData.CollectionChanged += OnDataSeriesCollectionChanged;
                foreach (DataSerieInfo serie in newData)
                {
                    AddDataSerie(serie);
                }
            }
        }

        public Brush BackgroundBrush
        {
            get
            {
                return (Brush)GetValue(BackgroundBrushProperty);
            }

            set
            {
                SetValue(BackgroundBrushProperty, value);
            }
        }

        public bool BackgroundGridEnabled
        {
            get
            {
                return (bool)GetValue(BackgroundGridEnabledProperty);
            }

            set
            {
                SetValue(BackgroundGridEnabledProperty, value);
            }
        }

        private static void OnBackgroundGridEnabledChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnBackgroundGridEnabledChanged(e);
        }

        /// <summary>
        /// Both sets are rebuilt. ResetHLines and ResetVLines read BackgroundGridEnabled themselves
        /// to decide whether to put the new lines on the canvas.
        /// </summary>
        private void OnBackgroundGridEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetHLines();
            ResetVLines();
        }

        public bool BackgroundGridAnimated
        {
            get
            {
                return (bool)GetValue(BackgroundGridAnimatedProperty);
            }

            set
            {
                SetValue(BackgroundGridAnimatedProperty, value);
            }
        }

        private static void OnBackgroundGridAnimatedChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnBackgroundGridAnimatedChanged(e);
        }

        /// <summary>
        /// Rebuilding puts the vertical lines back at multiples of the step. With animation off
        /// they then stay fixed while the series keep scrolling.
        /// </summary>
        private void OnBackgroundGridAnimatedChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetHLines();
            ResetVLines();
        }

        public double BackgroundGridHorizontalStep
        {
            get
            {
                return (double)GetValue(BackgroundGridHorizontalStepProperty);
            }

            set
            {
                SetValue(BackgroundGridHorizontalStepProperty, value);
            }
        }

        private static void OnBackgroundGridHorizontalStepChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnBackgroundGridHorizontalStepChanged(e);
        }

        /// <summary>
        /// The horizontal step controls the spacing of vertical lines, so only those are rebuilt.
        /// </summary>
        private void OnBackgroundGridHorizontalStepChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetVLines();
        }

        public double BackgroundGridVerticalStep
        {
            get
            {
                return (double)GetValue(BackgroundGridVerticalStepProperty);
            }

            set
            {
                SetValue(BackgroundGridVerticalStepProperty, value);
            }
        }

        private static void OnBackgroundGridVerticalStepChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnBackgroundGridVerticalStepChanged(e);
        }

        /// <summary>
        /// The vertical step controls the spacing of horizontal lines, so only those are rebuilt.
        /// </summary>
        private void OnBackgroundGridVerticalStepChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetHLines();
        }

        public Brush BackgroundGridHorizontalLinesStroke
        {
            get
            {
                return (Brush)GetValue(BackgroundGridHorizontalLinesStrokeProperty);
            }

            set
            {
                SetValue(BackgroundGridHorizontalLinesStrokeProperty, value);
            }
        }

        public Brush BackgroundGridVerticalLinesStroke
        {
            get
            {
                return (Brush)GetValue(BackgroundGridVerticalLinesStrokeProperty);
            }

            set
            {
                SetValue(BackgroundGridVerticalLinesStrokeProperty, value);
            }
        }

        public double BackgroundGridHorizontalLinesThickness
        {
            get
            {
                return (double)GetValue(BackgroundGridHorizontalLinesThicknessProperty);
            }

            set
            {
                SetValue(BackgroundGridHorizontalLinesThicknessProperty, value);
            }
        }

        public double BackgroundGridVerticalLinesThickness
        {
            get
            {
                return (double)GetValue(BackgroundGridVerticalLinesThicknessProperty);
            }

            set
            {
                SetValue(BackgroundGridVerticalLinesThicknessProperty, value);
            }
        }

        public bool BackgroundGridHorizontalLinesSnapsToDevicePixels
        {
            get
            {
                return (bool)GetValue(BackgroundGridHorizontalLinesSnapsToDevicePixelsProperty);
            }

            set
            {
                SetValue(BackgroundGridHorizontalLinesSnapsToDevicePixelsProperty, value);
            }
        }

        public bool BackgroundGridVerticalLinesSnapsToDevicePixels
        {
            get
            {
                return (bool)GetValue(BackgroundGridVerticalLinesSnapsToDevicePixelsProperty);
            }

            set
            {
                SetValue(BackgroundGridVerticalLinesSnapsToDevicePixelsProperty, value);
            }
        }

        public ObservableCollection<TLabelInfo> VerticalLabels
        {
            get
            {
                return (ObservableCollection<TLabelInfo>)GetValue(VerticalLabelsProperty);
            }

            set
            {
                SetValue(VerticalLabelsProperty, value);
            }
        }

        private static void OnVerticalLabelsChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnVerticalLabelsChanged(e);
        }

        /// <summary>
        /// The old collection's event is unhooked and the new one's hooked before the rebuild, so
        /// later edits to the new collection refresh the labels and edits to the old one no longer
        /// do.
        /// </summary>
        private void OnVerticalLabelsChanged(DependencyPropertyChangedEventArgs e)
        {
            ObservableCollection<TLabelInfo> oldData = e.OldValue as ObservableCollection<TLabelInfo>;
            ObservableCollection<TLabelInfo> newData = e.NewValue as ObservableCollection<TLabelInfo>;

            if (oldData != null)
            {
                oldData.CollectionChanged -= OnVerticalLabelCollectionChanged;
            }

            if (newData != null)
            {
                newData.CollectionChanged += OnVerticalLabelCollectionChanged;
            }

            ResetVerticalLabels();
        }

        public ObservableCollection<TLabelInfo> HorizontalLabels
        {
            get
            {
                return (ObservableCollection<TLabelInfo>)GetValue(HorizontalLabelsProperty);
            }

            set
            {
                SetValue(HorizontalLabelsProperty, value);
            }
        }

        private static void OnHorizontalLabelsChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnHorizontalLabelsChanged(e);
        }

        /// <summary>
        /// Mirrors the vertical case for the horizontal label collection and its canvas.
        /// </summary>
        private void OnHorizontalLabelsChanged(DependencyPropertyChangedEventArgs e)
        {
            ObservableCollection<TLabelInfo> oldData = e.OldValue as ObservableCollection<TLabelInfo>;
            ObservableCollection<TLabelInfo> newData = e.NewValue as ObservableCollection<TLabelInfo>;

            if (oldData != null)
            {
                oldData.CollectionChanged -= OnHorizontalLabelCollectionChanged;
            }

            if (newData != null)
            {
                newData.CollectionChanged += OnHorizontalLabelCollectionChanged;
            }

            ResetHorizontalLabels();
        }

        public bool VerticalLabelsEnabled
        {
            get
            {
                return (bool)GetValue(VerticalLabelsEnabledProperty);
            }

            set
            {
                SetValue(VerticalLabelsEnabledProperty, value);
            }
        }

        private static void OnVerticalLabelsEnabledChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnVerticalLabelsEnabledChanged(e);
        }

        private void OnVerticalLabelsEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetVerticalLabels();
        }

        public bool HorizontalLabelsEnabled
        {
            get
            {
                return (bool)GetValue(HorizontalLabelsEnabledProperty);
            }

            set
            {
                SetValue(HorizontalLabelsEnabledProperty, value);
            }
        }

        private static void OnHorizontalLabelsEnabledChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnHorizontalLabelsEnabledChanged(e);
        }

        private void OnHorizontalLabelsEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetHorizontalLabels();
        }

        public EHorizontalSide VerticalLabelsLocation
        {
            get
            {
                return (EHorizontalSide)GetValue(VerticalLabelsLocationProperty);
            }

            set
            {
                SetValue(VerticalLabelsLocationProperty, value);
            }
        }

        private static void OnVerticalLabelsLocationChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnVerticalLabelsLocationChanged(e);
        }

        /// <summary>
        /// For Left, column 0 is sized to the labels (Auto) and column 1 takes the remaining width
        /// for the plot border and the horizontal labels. Right mirrors this. Rows are not touched
        /// here; they are set by OnHorizontalLabelsLocationChanged.
        /// </summary>
        private void OnVerticalLabelsLocationChanged(DependencyPropertyChangedEventArgs e)
        {
            switch (VerticalLabelsLocation)
            {
                case EHorizontalSide.Left:
                    mBaseGrid.ColumnDefinitions[0].Width = GridLength.Auto;
                    mBaseGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                    Grid.SetColumn(mHorizontalLabelsCanvas, 1);
                    Grid.SetColumn(mVerticalLabelsCanvas, 0);
                    Grid.SetColumn(mCanvasBorder, 1);
                    break;

                case EHorizontalSide.Right:
                    mBaseGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    mBaseGrid.ColumnDefinitions[1].Width = GridLength.Auto;
                    Grid.SetColumn(mHorizontalLabelsCanvas, 0);
                    Grid.SetColumn(mVerticalLabelsCanvas, 1);
                    Grid.SetColumn(mCanvasBorder, 0);
                    break;
            }
        }

        public EVerticalSide HorizontalLabelsLocation
        {
            get
            {
                return (EVerticalSide)GetValue(HorizontalLabelsLocationProperty);
            }

            set
            {
                SetValue(HorizontalLabelsLocationProperty, value);
            }
        }

        private static void OnHorizontalLabelsLocationChanged(DependencyObject aObj, DependencyPropertyChangedEventArgs e)
        {
            ((RealTimeGraph)aObj).OnHorizontalLabelsLocationChanged(e);
        }

        /// <summary>
        /// For Top, row 0 is sized to the horizontal labels and row 1 takes the remaining height
        /// for the plot and the vertical labels. Bottom mirrors this. Columns are left as set by
        /// the vertical-location callback.
        /// </summary>
        private void OnHorizontalLabelsLocationChanged(DependencyPropertyChangedEventArgs e)
        {
            switch (HorizontalLabelsLocation)
            {
                case EVerticalSide.Top:
                    mBaseGrid.RowDefinitions[0].Height = GridLength.Auto;
                    mBaseGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                    Grid.SetRow(mHorizontalLabelsCanvas, 0);
                    Grid.SetRow(mVerticalLabelsCanvas, 1);
                    Grid.SetRow(mCanvasBorder, 1);
                    break;

                case EVerticalSide.Bottom:
                    mBaseGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    mBaseGrid.RowDefinitions[1].Height = GridLength.Auto;
                    Grid.SetRow(mHorizontalLabelsCanvas, 1);
                    Grid.SetRow(mVerticalLabelsCanvas, 0);
                    Grid.SetRow(mCanvasBorder, 0);
                    break;
            }
        }

        #region DataSeries

        /// <summary>
        /// Graph-unit span of each axis. The pixel conversions divide by these spans, so a zero
        /// span produces infinite or NaN coordinates under double arithmetic.
        /// </summary>
        public double HorizontalSize {  get { return HorizontalMax - HorizontalMin; } }
        public double VerticalSize { get { return VerticalMax - VerticalMin; } }

        /// <summary>
        /// Looks the series up by its position in DataSeries. An index outside the collection is
        /// ignored.
        /// </summary>
        public void AddDataSerieData(int aIdx, double aValue)
        {
            if (aIdx >= 0 && aIdx < DataSeries.Count)
            {
                AddDataSerieData(DataSeries[aIdx], aValue);
            }
        }

        /// <summary>
        /// Appends one sample. The graph is first shifted by the elapsed time, which also restamps
        /// mLastUpdate. As a result the new point lands exactly at the right edge, and the next
        /// tick measures from now instead of moving the point a second time.
        /// </summary>
        public void AddDataSerieData(DataSerieInfo aSerie, double aValue)
        {
            // If this control was not initialized yet
            if (ActualWidth == 0)
            {
                return;
            }

            DataSerieImp serieImp;
            // If this serie does not exists, return
            if (!mDataSerieMap.TryGetValue(aSerie, out serieImp))
            {
                return;
            }

            // Advance the graph by the time elapsed since the last update
            if(mLastUpdate != DateTime.MinValue)
            {
                double dt = (DateTime.Now - mLastUpdate).TotalMilliseconds;
                // Example: 40 ms since the last shift, TimeStepInterval 20, TimeStepSize 1,
                // HorizontalSize 100 and a canvas 500 pixels wide give 40/20*1 = 2 graph units,
                // which is 2/100*500 = 10 pixels to the left.
                double dx = GraphX2PixelX(dt / TimeStepInterval * TimeStepSize);
                Update(dx);
            }

            // The raw value is stored before averaging so it counts in its own average. The point
            // added just after keeps Values and Points the same length.
            serieImp.Values.Add(aValue);

            double newY;
            // Y is the mean of this sample and up to nine earlier ones. The raw value is used only
            // when no average is available.
            if (!GetAveragedValue(serieImp, serieImp.Values.Count - 1, out newY))
            {                
                newY = aValue;
            }

            // Maintain LineSerie at the right
            serieImp.Line.Points.Add(new Point(mMainCanvas.ActualWidth, GraphY2PixelY(newY)));
        }

        /// <summary>
        /// Returns a new array of the raw samples still kept, oldest first. This includes the one
        /// point kept just past the left edge. An unknown series yields an empty array.
        /// </summary>
        public double[] GetDataSerieVisibleValues(DataSerieInfo aSerie)
        {
            DataSerieImp serieImp;
            if (mDataSerieMap.TryGetValue(aSerie, out serieImp))
            {
                return serieImp.Values.ToArray();
            }

            return new List<double>().ToArray();
        }

        /// <summary>
        /// Overwrites the raw samples in place and moves each point to the pixel Y of its new
        /// value, without averaging; X positions are kept. The call is ignored for an unknown
        /// series, a null array, or a length that differs from the current count, for example after
        /// pruning since the matching Get call.
        /// </summary>
        public void SetDataSerieVisibleValues(DataSerieInfo aSerie, double[] aValues)
        {
            DataSerieImp serieImp;
            if (mDataSerieMap.TryGetValue(aSerie, out serieImp))
            {
                if (aValues != null && aValues.Length == serieImp.Values.Count)
                {
                    for (int i = 0; i < serieImp.Values.Count; ++i)
                    {
                        serieImp.Values[i] = aValues[i];

                        Point p = serieImp.Line.Points[i];
                        p.Y = GraphY2PixelY(aValues[i]);
                        serieImp.Line.Points[i] = p;
                    }
                }
            }
        }

        /// <summary>
        /// Points and values are cleared together so they stay parallel. The series, its polyline
        /// and its legend entries remain.
        /// </summary>
        public void ClearDataSerieData(DataSerieInfo aSerie)
        {
            DataSerieImp serieImp;
            if (mDataSerieMap.TryGetValue(aSerie, out serieImp))
            {
                serieImp.Line.Points.Clear();
                serieImp.Values.Clear();
            }
        }

        /// <summary>
        /// Iterating Keys is allowed here because ClearDataSerieData changes only the lists inside
        /// each entry, never the dictionary itself.
        /// </summary>
        public void ClearAllDataSeriesData()
        {
            foreach (DataSerieInfo serie in mDataSerieMap.Keys)
            {
                ClearDataSerieData(serie);
            }
        }

        #endregion // DataSeries

        /// <summary>
        /// Timer path. The first call passes 0, so it only prunes and stamps mLastUpdate, and
        /// scrolling starts from the following tick.
        /// </summary>
        private void Update()
        {
            if (mLastUpdate != DateTime.MinValue)
            {
                double dt = (DateTime.Now - mLastUpdate).TotalMilliseconds;
                double dx = GraphX2PixelX(dt / TimeStepInterval * TimeStepSize);
                Update(dx);
            }
            else
            {
                Update(0);
            }
        }

        /// <summary>
        /// Shifts everything left by aXStep pixels. Grid lines move only when the grid is both
        /// enabled and animated, while series points always move.
        /// </summary>
        private void Update(double aXStep)
        {            
            // Control the VerticalLines
            if (BackgroundGridEnabled && BackgroundGridAnimated)
            {
                // Update their positions
                foreach (Line line in mBackgroundGridVLines)
                {
                    line.X1 -= aXStep;
                    line.X2 -= aXStep;
                }

                // Move the lines that went out at the left to the right
                while (mBackgroundGridVLines.First.Value.X1 < 0)
                {
                    Line line = mBackgroundGridVLines.First.Value;
                    if (line.X1 < 0)
                    {
                        Line lastLine = mBackgroundGridVLines.Last.Value;

                        mBackgroundGridVLines.RemoveFirst();

                        line.X1 = lastLine.X1 + GraphX2PixelX(BackgroundGridHorizontalStep);
                        line.X2 = lastLine.X2 + GraphX2PixelX(BackgroundGridHorizontalStep);

                        mBackgroundGridVLines.AddLast(line);
                    }
                }
            }

            // Control the data series
            foreach (DataSerieImp serieImp in mDataSerieMap.Values)
            {
                // Remove the points that went out the chart
                while (serieImp.Line.Points.Count > 1)
                {
                    // A point is removed only when both it and the next point are left of zero.
                    // One off-canvas point therefore remains, and the segment crossing the left
                    // edge is still drawn. Its raw value is removed together with it.
                    Point pt1 = serieImp.Line.Points[0];
                    if (pt1.X < 0)
                    {
                        if(serieImp.Line.Points[1].X < 0)
                        {
                            serieImp.Line.Points.RemoveAt(0);
                            serieImp.Values.RemoveAt(0);
                            continue;
                        }
                    }
                    break;
                }

                // Update the position of the remaining points
                for (int i = 0; i < serieImp.Line.Points.Count; ++i)
                {
                    // The point is written back as a new Point, because Point is a struct and
                    // reading it from the collection yields a copy.
                    Point pt = serieImp.Line.Points[i];
                    serieImp.Line.Points[i] = new Point(pt.X - aXStep, pt.Y);
                }
            }

            // Update this timer
            mLastUpdate = DateTime.Now;
        }

        /// <summary>
        /// A horizontal range change rebuilds the vertical grid lines and the horizontal labels.
        /// Series points already drawn keep their pixel X.
        /// </summary>
        private void OnHorizontalSizeChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetVLines();
            ResetHorizontalLabels();
        }

        /// <summary>
        /// A vertical range change re-maps every point's Y from its stored raw values and
        /// re-averages each one. This indexes Points with Values' count, so both lists must be the
        /// same length.
        /// </summary>
        private void OnVerticalSizeChanged(DependencyPropertyChangedEventArgs e)
        {
            ResetHLines();
            ResetVerticalLabels();

            foreach (DataSerieImp serieImp in mDataSerieMap.Values)
            {
                for (int i = 0; i < serieImp.Values.Count; ++i)
                {
                    Point p = serieImp.Line.Points[i];

                    double newY;
                    if (!GetAveragedValue(serieImp, i, out newY))
                    {
                        newY = serieImp.Values[i];
                    }

                    p.Y = GraphY2PixelY(newY);
                    serieImp.Line.Points[i] = p;
                }
            }
        }

        /// <summary>
        /// Each sample is weighted 1/count, where count is min(10, aValueIdx + 1). Example: at
        /// index 2 the count is 3, and the values 4, 6 and 8 average to 6; at index 25 the samples
        /// 16 to 25 are used. Returns false with 0 before the control has a width or when the index
        /// is past the end. Pruning removes old values, so the window covers only samples still
        /// stored.
        /// </summary>
        private bool GetAveragedValue(DataSerieImp aSerie, int aValueIdx, out double aAvgValue)
        {
            aAvgValue = 0;
            if (ActualWidth == 0 || aValueIdx >= aSerie.Values.Count)
            {
                return false;
            }

            const int averageCount = 10;
            int count = Math.Min(averageCount, aValueIdx + 1);

            double weight = 1.0 / count;
            for (int i = 0; i < count; ++i)
            {
                aAvgValue += aSerie.Values[aValueIdx - i] * weight;
            }

            return true;
        }

        /// <summary>
        /// Ignores the event details and reconciles mDataSerieMap with DataSeries. It first drops
        /// mapped series that are no longer listed, then maps listed series not yet present. Add,
        /// Remove, Replace, Move and Reset are all handled the same way, and a series listed twice
        /// is mapped once. The key list is copied because RemoveDataSerie changes the dictionary
        /// inside the loop.
        /// </summary>
        private void OnDataSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Verify the removed series
            List<DataSerieInfo> toRemoveList = mDataSerieMap.Keys.ToList();
            foreach (DataSerieInfo serie in toRemoveList)
            {
                if (!DataSeries.Contains(serie))
                {
                    RemoveDataSerie(serie);
                }
            }

            // Verify the added series
            foreach (DataSerieInfo serie in DataSeries)
            {
                if (!mDataSerieMap.ContainsKey(serie))
                {
                    AddDataSerie(serie);
                }
            }
        }

        /// <summary>
        /// Builds the series' polyline, legend swatch and legend text, binds them to the series,
        /// and registers them. The series must not already be mapped, because Dictionary.Add throws
        /// on a duplicate key.
        /// </summary>
        private void AddDataSerie(DataSerieInfo aDataSerie)
        {
            // Add a ToolTip to the rectangle
            ToolTip toolTip = new ToolTip();
            toolTip.Content = aDataSerie.LegendDescription;

            Rectangle serieRectangle = new Rectangle();
            serieRectangle.Width = 30;
            serieRectangle.Height = 15;
            serieRectangle.Stroke = Brushes.Black;
            serieRectangle.StrokeThickness = 1;
            // The swatch fill is assigned once from Stroke rather than bound, so replacing the
            // series' Stroke later does not recolor the swatch.
            serieRectangle.Fill = aDataSerie.Stroke;
            serieRectangle.ToolTip = toolTip;
            // The Tag on both legend elements is how RemoveDataSerie finds them again by
            // reference.
            serieRectangle.Tag = aDataSerie;

            TextBlock serieText = new TextBlock();
            serieText.Margin = new Thickness(3, 3, 5, 3);
            serieText.Text = aDataSerie.LegendName;
            serieText.FontSize = 11;
            serieText.Tag = aDataSerie;

            Polyline serieLine = new Polyline();
            List<double> values = new List<double>();

            // These three arrays are parallel: entry i binds property targetProperties[i] on
            // element targets[i] to the series member named sourcePaths[i]. The first ten entries
            // style the polyline. The last two bind the tooltip content to LegendDescription and
            // the legend text to LegendName. A new binding must be added at the same index in all
            // three arrays.
            FrameworkElement[] targets = { serieLine, serieLine, serieLine, serieLine, serieLine, serieLine, serieLine, serieLine, serieLine, serieLine, toolTip, serieText };
            DependencyProperty[] targetProperties = { 
                                                    Shape.StrokeProperty, Shape.StrokeDashArrayProperty, Shape.StrokeDashCapProperty, Shape.StrokeDashOffsetProperty,
                                                    Shape.StrokeEndLineCapProperty, Shape.StrokeLineJoinProperty, Shape.StrokeMiterLimitProperty, Shape.StrokeStartLineCapProperty,
                                                    Shape.StrokeThicknessProperty, UIElement.SnapsToDevicePixelsProperty, ContentControl.ContentProperty, TextBlock.TextProperty
                                                  };
            string[] sourcePaths = { 
                                         "Stroke", "StrokeDashArray", "StrokeDashCap", "StrokeDashOffset", "StrokeEndLineCap", "StrokeLineJoin", "StrokeMiterLimit", "StrokeStartLineCap",
                                         "StrokeThickness", "SnapsToDevicePixels", "LegendDescription", "LegendName"
                                       };
            // The loop runs over targetProperties.Length and indexes the other two arrays with it,
            // so all three arrays must have the same length.
            for (int i = 0; i < targetProperties.Length; ++i)
            {
                var binding = new Binding();
                binding.Source = aDataSerie;
                binding.Path = new PropertyPath(sourcePaths[i]);
                binding.Mode = BindingMode.OneWay;
                targets[i].SetBinding(targetProperties[i], binding);
            }

            // Values starts empty alongside the empty polyline, which keeps the two lists parallel
            // from the start.
            DataSerieImp serieImp = new DataSerieImp(serieLine, values);

            // Add to the DataSeriesMap
            mDataSerieMap.Add(aDataSerie, serieImp);

            // Add it to the Main Canvas
            mMainCanvas.Children.Add(serieLine);

            // Add it to the Legend
            mLegendPanel.Children.Add(serieRectangle);
            // Each series adds two legend children, the swatch followed by its text.
            mLegendPanel.Children.Add(serieText);
        }

        /// <summary>
        /// The series must be mapped; otherwise the indexer throws KeyNotFoundException. The legend
        /// is scanned backwards so that RemoveAt does not shift entries not yet visited.
        /// </summary>
        private void RemoveDataSerie(DataSerieInfo aDataSerie)
        {
            // Remove from the Main Canvas
            mMainCanvas.Children.Remove(mDataSerieMap[aDataSerie].Line);

            // Remove from the map
            mDataSerieMap.Remove(aDataSerie);

            // Remove the entries from the legend
            for (int i = mLegendPanel.Children.Count - 1; i >= 0; --i)
            {
                FrameworkElement e = (FrameworkElement)mLegendPanel.Children[i];
                // if they belong to this serie remove them
                if (ReferenceEquals(e.Tag, aDataSerie))
                {
                    mLegendPanel.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Rebuilds the horizontal grid lines. Lines are created and positioned even when the grid
        /// is disabled, but they go on the canvas only when it is enabled.
        /// </summary>
        private void ResetHLines()
        {
            // Remove all drawn lines, also when the grid has just been disabled
            foreach (Line line in mBackgroundGridHLines)
            {
                mMainCanvas.Children.Remove(line);
            }

            // Empty the list
            mBackgroundGridHLines.Clear();

            // Call the Relocation
            {
                // Procedure to add new lines
                {
                    // The cast truncates. Example: VerticalSize 100 with step 10 gives 11 lines,
                    // at VerticalMin and every 10 units up to +100; a step of 30 gives (int)(1 +
                    // 3.33) = 4 lines, the last at +90.
                    int nHLines = (int)(1 + VerticalSize / BackgroundGridVerticalStep);

                    // Create new lines
                    for (int i = 0; i < nHLines; ++i)
                    {
                        // Create the lines
                        Line line = new Line();

                        // X1 keeps its default of 0 and X2 follows the canvas width, so each line
                        // spans the whole plot even after a resize. Stroke, thickness and snapping
                        // follow the control's grid properties.
                        FrameworkElement[] sources = { mMainCanvas, this, this, this };
                        DependencyProperty[] targetProperties = { Line.X2Property , Shape.StrokeProperty, Shape.StrokeThicknessProperty, UIElement.SnapsToDevicePixelsProperty };
                        string[] sourcePaths = { "ActualWidth", "BackgroundGridHorizontalLinesStroke", "BackgroundGridHorizontalLinesThickness", "BackgroundGridHorizontalLinesSnapsToDevicePixels" };
                        for (int j = 0; j < targetProperties.Length; ++j)
                        {
                            var binding = new Binding();
                            binding.Source = sources[j];
                            binding.Path = new PropertyPath(sourcePaths[j]);
                            binding.Mode = BindingMode.OneWay;
                            line.SetBinding(targetProperties[j], binding);
                        }

                        // Add the line to the mBackgroundGridHLines
                        mBackgroundGridHLines.AddLast(line);
                    }

                    // Before layout the canvas height is 0, so this places every line at y 0 until
                    // mMainCanvas_SizeChanged relocates them.
                    RelocateHLines();
                }

                // Add the new lines to the Main Canvas
                if (BackgroundGridEnabled)
                {
                    foreach (Line line in mBackgroundGridHLines)
                    {
                        mMainCanvas.Children.Add(line);
                    }
                }
            }
        }

        private void RelocateHLines()
        {
            // Reposition the HLines
            int i = 0;
            foreach (Line line in mBackgroundGridHLines)
            {
                double y = GraphY2PixelY(VerticalMin + i * BackgroundGridVerticalStep);
                line.Y1 = y;
                line.Y2 = y;
                ++i;
            }
        }

        /// <summary>
        /// Mirrors ResetHLines for the vertical lines, which are spaced by
        /// BackgroundGridHorizontalStep.
        /// </summary>
        private void ResetVLines()
        {
            // Remove all drawn lines, also when the grid has just been disabled
            foreach (Line line in mBackgroundGridVLines)
            {
                mMainCanvas.Children.Remove(line);
            }

            // Empty the list
            mBackgroundGridVLines.Clear();

            // Call the Relocation
            {
                // Procedure to add new lines
                {
                    // Example: HorizontalSize 100 with step 10 gives 11 lines, from the left edge
                    // to the right edge.
                    int nVLines = (int)(1 + HorizontalSize / BackgroundGridHorizontalStep);

                    // Create new lines
                    for (int i = 0; i < nVLines; ++i)
                    {
                        // Create the lines
                        Line line = new Line();

                        // Y1 stays 0 and Y2 follows the canvas height, so each line spans the full
                        // plot height.
                        FrameworkElement[] sources = { mMainCanvas, this, this, this };
                        DependencyProperty[] targetProperties = { Line.Y2Property, Shape.StrokeProperty, Shape.StrokeThicknessProperty, UIElement.SnapsToDevicePixelsProperty };
                        string[] sourcePaths = { "ActualHeight", "BackgroundGridVerticalLinesStroke", "BackgroundGridVerticalLinesThickness", "BackgroundGridVerticalLinesSnapsToDevicePixels" };
                        for (int j = 0; j < targetProperties.Length; ++j)
                        {
                            var binding = new Binding();
                            binding.Source = sources[j];
                            binding.Path = new PropertyPath(sourcePaths[j]);
                            binding.Mode = BindingMode.OneWay;
                            line.SetBinding(targetProperties[j], binding);
                        }

                        // Add the line to the mBackgroundGridVLines
                        mBackgroundGridVLines.AddLast(line);
                    }

                    RelocateVLines();
                }

                // Add the new lines to the Main Canvas
                if (BackgroundGridEnabled)
                {
                    foreach (Line line in mBackgroundGridVLines)
                    {
                        mMainCanvas.Children.Add(line);
                    }
                }
            }
        }

        private void RelocateVLines()
        {
            // Reposition the VLines
            int i = 0;
            foreach (Line line in mBackgroundGridVLines)
            {
                double x = GraphX2PixelX(i * BackgroundGridHorizontalStep);
                line.X1 = x;
                line.X2 = x;
                ++i;
            }
        }

        /// <summary>
        /// Scales a vector without the VerticalMin offset or the Y flip, so it suits sizes and
        /// distances rather than positions.
        /// </summary>
        private Point GraphSpace2PixelSpace(Point aGraphSpace)
        {
            return new Point(aGraphSpace.X / HorizontalSize * (mMainCanvas.ActualWidth),
                             aGraphSpace.Y / VerticalSize * (mMainCanvas.ActualHeight));
        }

        /// <summary>
        /// Inverse scaling of GraphSpace2PixelSpace, again without offset or flip.
        /// </summary>
        private Point PixelSpace2GraphSpace(Point aPixelSpace)
        {
            return new Point(aPixelSpace.X / (mMainCanvas.ActualWidth) * HorizontalSize,
                             aPixelSpace.Y / (mMainCanvas.ActualHeight) * VerticalSize);
        }

        /// <summary>
        /// No offset is applied, so a graph X is measured from the left edge and 0 is always the
        /// left edge. Example: width 500 and HorizontalSize 100 map 10 units to 50 pixels.
        /// </summary>
        private double GraphX2PixelX(double aGraphX)
        {
            return aGraphX / HorizontalSize * (mMainCanvas.ActualWidth);
        }

        private double GraphY2PixelY(double aGraphY)
        {
            // Canvas y grows downward, so the value is flipped. With height 200, VerticalMin 10 and
            // VerticalSize 100, the value 35 maps to 200 * (1 - 0.25) = 150, and the value 10 maps
            // to the bottom edge.
            return (mMainCanvas.ActualHeight) * (1 - (aGraphY - VerticalMin) / VerticalSize);
        }

        /// <summary>
        /// Inverse of GraphX2PixelX: with width 500 and HorizontalSize 100, 50 pixels map back to
        /// 10 units.
        /// </summary>
        private double PixelX2GraphX(double aPixelX)
        {
            return aPixelX / (mMainCanvas.ActualWidth) * HorizontalSize;
        }

        private double PixelY2GraphY(double aPixelY)
        {
            // Inverse of GraphY2PixelY: with height 200, VerticalMin 10 and VerticalSize 100, pixel
            // 150 maps back to 35.
            return VerticalSize * (1 - aPixelY / (mMainCanvas.ActualHeight)) + VerticalMin;
        }

        /// <summary>
        /// Keeps pixel positions consistent with a new canvas size. When the previous size was
        /// zero, grid lines are placed from graph values. Otherwise the lines and all points are
        /// multiplied by the size ratio, which works because both mappings are linear in the canvas
        /// size with no pixel offset. Example: height 200 to 300 gives s = 1.5, moving y 150 to
        /// 225.
        /// </summary>
        private void mMainCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.PreviousSize.Height == 0)
            {
                RelocateHLines();
            }
            else
            {
                // Height ratio. Horizontal lines and point Ys scale with it, while the vertical
                // lines' length follows their ActualHeight binding.
                double s = e.NewSize.Height / e.PreviousSize.Height;

                // Update HLines
                foreach (Line line in mBackgroundGridHLines)
                {
                    line.Y1 *= s;
                    line.Y2 *= s;
                }

                // Update all the series
                foreach (DataSerieImp serie in mDataSerieMap.Values)
                {
                    for (int i = 0; i < serie.Line.Points.Count; ++i)
                    {
                        Point pt = serie.Line.Points[i];
                        serie.Line.Points[i] = new Point(pt.X, pt.Y * s);
                    }
                }
            }

            if (e.PreviousSize.Width == 0)
            {
                RelocateVLines();
            }
            else
            {
                // Width ratio. Scaling the X of vertical lines and points keeps the visible span
                // at HorizontalSize graph units.
                double s = e.NewSize.Width / e.PreviousSize.Width;

                // Update VLines
                foreach (Line line in mBackgroundGridVLines)
                {
                    line.X1 *= s;
                    line.X2 *= s;
                }

                // Update all the series
                foreach (DataSerieImp serie in mDataSerieMap.Values)
                {
                    for (int i = 0; i < serie.Line.Points.Count; ++i)
                    {
                        Point pt = serie.Line.Points[i];
                        serie.Line.Points[i] = new Point(pt.X * s, pt.Y);
                    }
                }
            }

            // Relocate the labels
            RelocateHorizontalLabels();
            // Labels are recomputed from their graph values rather than scaled.
            RelocateVerticalLabels();
        }

        #region Vertical Labels

        /// <summary>
        /// Any change to the label collection rebuilds every TextBlock.
        /// </summary>
        private void OnVerticalLabelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ResetVerticalLabels();
        }

        /// <summary>
        /// The canvas is cleared first, so with labels disabled it stays empty. Otherwise one
        /// TextBlock is created per label, in collection order.
        /// </summary>
        private void ResetVerticalLabels()
        {
            // Remove all labels
            mVerticalLabelsCanvas.Children.Clear();

            // if they are enabled
            if (VerticalLabelsEnabled)
            {
                // Create the labels
                foreach (TLabelInfo labelInfo in VerticalLabels)
                {
                    TextBlock t = new TextBlock();
                    t.Text = labelInfo.Text;
                    mVerticalLabelsCanvas.Children.Add(t);
                }

                RelocateVerticalLabels();
            }
        }

        /// <summary>
        /// Canvas child k is paired with VerticalLabels[k], which holds because ResetVerticalLabels
        /// adds children in collection order. A TextBlock that has not been measured yet reports an
        /// ActualHeight of 0, so its centering offset is zero for this pass.
        /// </summary>
        private void RelocateVerticalLabels()
        {
            // Get maximum dims of each textblock
            int idx = 0;
            double width = 0;
            foreach (TextBlock t in mVerticalLabelsCanvas.Children)
            {
                // first, center
                double y = GraphY2PixelY(VerticalLabels[idx].Value) - t.ActualHeight * 0.5;

                // Example: height 200, VerticalMin 0, VerticalSize 100, a label Value of 50 and a
                // 16-pixel-high text give a top of 100 - 8 = 92.
                Canvas.SetTop(t, y);

                width = Math.Max(t.ActualWidth, width);

                ++idx;
            }

            // The width of the widest label, so the Auto column fits it. With no labels the width
            // is 0.
            mVerticalLabelsCanvas.Width = width;
        }

        #endregion // Vertical Labels

        #region Horizontal Labels

        /// <summary>
        /// Any change to the label collection rebuilds every TextBlock.
        /// </summary>
        private void OnHorizontalLabelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ResetHorizontalLabels();
        }

        /// <summary>
        /// Mirrors ResetVerticalLabels for the horizontal canvas.
        /// </summary>
        private void ResetHorizontalLabels()
        {
            // Remove all labels
            mHorizontalLabelsCanvas.Children.Clear();

            // if they are enabled
            if (HorizontalLabelsEnabled)
            {
                // Create the labels
                foreach (TLabelInfo labelInfo in HorizontalLabels)
                {
                    TextBlock t = new TextBlock();
                    t.Text = labelInfo.Text;
                    mHorizontalLabelsCanvas.Children.Add(t);
                }

                RelocateHorizontalLabels();
            }
        }

        /// <summary>
        /// Canvas child k is paired with HorizontalLabels[k], in the same order
        /// ResetHorizontalLabels created them. Example: width 500, HorizontalSize 100, a label
        /// Value of 20 and a 30-pixel-wide text give a left of 100 - 15 = 85.
        /// </summary>
        private void RelocateHorizontalLabels()
        {
            // Get maximum dims of each textblock
            int idx = 0;
            double height = 0;
            foreach (TextBlock t in mHorizontalLabelsCanvas.Children)
            {
                // first, center
                double x = GraphX2PixelX(HorizontalLabels[idx].Value) - t.ActualWidth * 0.5;
                
                Canvas.SetLeft(t, x);

                height = Math.Max(t.ActualHeight, height);

                ++idx;
            }

            // The height of the tallest label plus 3 pixels of padding. With no labels the canvas
            // is 3 pixels tall.
            mHorizontalLabelsCanvas.Height = height + 3;
        }

        #endregion // Horizontal Labels
    }
}
