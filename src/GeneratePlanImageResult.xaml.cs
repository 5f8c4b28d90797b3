/*
 * Wraps named XAML elements in properties so calling code can set the header text, plan image,
 * image tooltip and button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Finch
{
    /// <summary>
    /// Interaction logic for GeneratePlanImageResult.xaml
    /// </summary>
    public partial class GeneratePlanImageResult : UserControl
    {
        public GeneratePlanImageResult()
        {
            // Assigns the named element fields used by every property below, so it must run before
            // any of them.
            InitializeComponent();
        }
        
        // Properties controller can use to set these pieces of the control.
        public string ImageHeader
        {
            get => this.PlanScore.Text;
            set => this.PlanScore.Text = value;
        }

        public BitmapImage Image
        {
            // The 'as' cast yields null when the source is not a BitmapImage.
            get => this.PlanImage.Source as BitmapImage;
            set => this.PlanImage.Source = value;
        }

        public string ImageToolTip
        {
            // Reads back null if the tooltip was set to non-string content.
            get => this.PlanImage.ToolTip as string;
            set => this.PlanImage.ToolTip = value;
        }

        public Button GpButton
        {
            get => GeneratePlanButton;
            set => GeneratePlanButton = value;
        }
    }
}
