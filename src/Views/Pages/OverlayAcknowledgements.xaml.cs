using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Intel.DS.CameraCalibrator.Controls;
using P = Intel.DS.CameraCalibrator.Properties;

namespace Intel.DS.CameraCalibrator.Views.Pages
{
    public partial class OverlayAcknowledgements : UserControl
    {
        /// <summary>
        /// Entries are read at even indexes only. With this single entry, exactly one paragraph is
        /// added.
        /// </summary>
        private string[] m_acknowledgements = { P.Strings.Pages_Overlay_Acknowledgements_Text };

        public OverlayAcknowledgements()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles StackPanel Loaded event
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">Arguments describing the event</param>
        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // This returns early without adding anything if the sender is not a StackPanel.
            var panel = sender as StackPanel;
            if (panel != null)
            {
                for (var x = 0; x < m_acknowledgements.Count(); x += 2)
                {
                    var paragraph_acknowledgement = new TextBlock();
                    paragraph_acknowledgement.Style = Application.Current.Resources["DS.TextBlock.Paragraph.Acknowledgements"] as Style;
                    paragraph_acknowledgement.Text = m_acknowledgements[x];
                    panel.Children.Add(paragraph_acknowledgement);
                }
                // The content is added before ContentLoaded is called, so the scroller sees the
                // final content.
                var scroller = panel.Parent as Scroller;                            // Scroller control uses stack panel Loaded event to know if reset back to top of content area is needed
                if (scroller != null) scroller.ContentLoaded();
            }
        }
    }
}
