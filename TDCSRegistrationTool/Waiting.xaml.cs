using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace TDCSRegistrationTool
{
    /// <summary>
    /// Waiting.xaml の相互作用ロジック（通信中画面）
    /// </summary>
    public partial class Waiting
    {
        public Waiting()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// 回転する円弧（通信中の表示）。
    /// </summary>
    public class WaitingCircle : UserControl
    {
        private readonly Ellipse _circle = new Ellipse
        {
            StrokeThickness = 6,
            StrokeDashArray = new DoubleCollection { 6, 3 },
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };

        public WaitingCircle()
        {
            Content = _circle;
            CircleColor = Colors.SteelBlue;
            _circle.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new System.Windows.Duration(System.TimeSpan.FromSeconds(1.5))) { RepeatBehavior = RepeatBehavior.Forever });
        }

        /// <summary>
        /// 円の色。
        /// </summary>
        public Color CircleColor
        {
            get => ((SolidColorBrush)_circle.Stroke).Color;
            set => _circle.Stroke = new SolidColorBrush(value);
        }
    }
}
