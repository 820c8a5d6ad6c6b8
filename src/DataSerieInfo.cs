/*
 * Describes how one chart data series is labelled and drawn: a legend name and description plus
 * the pen settings for its line. The stroke and snapping properties are borrowed with AddOwner
 * from Shape and UIElement, so they use the same property identifiers, types and default metadata
 * as on those classes. Styles, bindings and setters can therefore treat a series like a Shape's
 * stroke. Deriving from DependencyObject is what lets these values take part in binding and change
 * notification.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelroZa
{
    public class DataSerieInfo : DependencyObject
    {
        /// <summary>
        /// Both legend properties default to an empty string, so reading them before any assignment
        /// gives "" rather than null.
        /// </summary>
        public static readonly DependencyProperty LegendNameProperty = DependencyProperty.Register( "LegendName", typeof( string ), typeof( DataSerieInfo ), new PropertyMetadata( String.Empty ) );
        public static readonly DependencyProperty LegendDescriptionProperty = DependencyProperty.Register( "LegendDescription", typeof( string ), typeof( DataSerieInfo ), new PropertyMetadata( String.Empty ) );
        /// <summary>
        /// AddOwner registers this class as another owner of Shape's existing property instead of
        /// creating a new one, so the default value comes from Shape's metadata.
        /// </summary>
        public static readonly DependencyProperty StrokeDashArrayProperty = Shape.StrokeDashArrayProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeDashCapProperty = Shape.StrokeDashCapProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeDashOffsetProperty = Shape.StrokeDashOffsetProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeEndLineCapProperty = Shape.StrokeEndLineCapProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeLineJoinProperty = Shape.StrokeLineJoinProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeMiterLimitProperty = Shape.StrokeMiterLimitProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeProperty = Shape.StrokeProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeStartLineCapProperty = Shape.StrokeStartLineCapProperty.AddOwner( typeof(DataSerieInfo) );
        public static readonly DependencyProperty StrokeThicknessProperty = Shape.StrokeThicknessProperty.AddOwner( typeof(DataSerieInfo) );
        /// <summary>
        /// Borrowed from UIElement rather than Shape, again keeping its original default.
        /// </summary>
        public static readonly DependencyProperty SnapsToDevicePixelsProperty = UIElement.SnapsToDevicePixelsProperty.AddOwner( typeof(DataSerieInfo) );

        /// <summary>
        /// The CLR wrappers only call GetValue and SetValue. Bindings and styles write to the
        /// property system directly and skip these accessors, so logic added here would not always
        /// run.
        /// </summary>
        public string LegendName
        {
            get { return (string)GetValue( LegendNameProperty ); }
            set { SetValue( LegendNameProperty, value ); }
        }
        public string LegendDescription
        {
            get { return (string)GetValue( LegendDescriptionProperty ); }
            set { SetValue( LegendDescriptionProperty, value ); }
        }

        public DoubleCollection StrokeDashArray
        {
            // Each getter casts the stored object, so value-type properties such as the caps and
            // doubles are unboxed on read.
            get { return (DoubleCollection)this.GetValue( StrokeDashArrayProperty ); }
            set { this.SetValue( StrokeDashArrayProperty, value ); }
        }

        public PenLineCap StrokeDashCap
        {
            get { return (PenLineCap)this.GetValue( StrokeDashCapProperty ); }
            set { this.SetValue( StrokeDashCapProperty, value ); }
        }

        public Double StrokeDashOffset
        {
            get { return (double)this.GetValue( StrokeDashOffsetProperty ); }
            set { this.SetValue( StrokeDashOffsetProperty, value ); }
        }

        public PenLineCap StrokeEndLineCap
        {
            get { return (PenLineCap)this.GetValue( StrokeEndLineCapProperty ); }
            set { this.SetValue( StrokeEndLineCapProperty, value ); }
        }

        public PenLineJoin StrokeLineJoin
        {
            get { return (PenLineJoin)this.GetValue( StrokeLineJoinProperty ); }
            set { this.SetValue( StrokeLineJoinProperty, value ); }
        }

        public Double StrokeMiterLimit
        {
            get { return (double)this.GetValue( StrokeMiterLimitProperty ); }
            set { this.SetValue( StrokeMiterLimitProperty, value ); }
        }

        public Brush Stroke
        {
            get { return (Brush)this.GetValue( StrokeProperty ); }
            set { this.SetValue( StrokeProperty, value ); }
        }

        public PenLineCap StrokeStartLineCap
        {
            get { return (PenLineCap)this.GetValue( StrokeStartLineCapProperty ); }
            set { this.SetValue( StrokeStartLineCapProperty, value ); }
        }

        public Double StrokeThickness
        {
            get { return (double)this.GetValue( StrokeThicknessProperty ); }
            set { this.SetValue( StrokeThicknessProperty, value ); }
        }

        public Boolean SnapsToDevicePixels
        {
            get { return (bool)this.GetValue( SnapsToDevicePixelsProperty ); }
            set { this.SetValue( SnapsToDevicePixelsProperty, value ); }
        }
    }
}
