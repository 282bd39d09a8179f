/*
 * Builds the help overlay's question-and-answer list at run time from localized strings. The array
 * holds questions and answers in alternating order. When the hosting StackPanel raises Loaded,
 * each pair becomes one styled grid. The question label and question text go in the grid's first
 * row, and the answer label and answer text go in its third row. After every grid is added, a
 * Scroller parent, if there is one, is notified.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Intel.DS.CameraCalibrator.Controls;
using Grid = System.Windows.Controls.Grid;
using P = Intel.DS.CameraCalibrator.Properties;

namespace Intel.DS.CameraCalibrator.Views.Pages
{
    public partial class OverlayHelp : UserControl
    {
        /// <summary>
        /// Entries must alternate question then answer, with an even count, because the loader
        /// reads index x as a question and x + 1 as its answer. An odd count would throw
        /// IndexOutOfRangeException on the last pair.
        /// </summary>
        private string[] m_faq = {
            P.Strings.Pages_Overlay_Help_Question_1,                                // q
            P.Strings.Pages_Overlay_Help_Answer_1,                                  // a
            P.Strings.Pages_Overlay_Help_Question_2,
            P.Strings.Pages_Overlay_Help_Answer_2,
            P.Strings.Pages_Overlay_Help_Question_3,
            P.Strings.Pages_Overlay_Help_Answer_3,
            P.Strings.Pages_Overlay_Help_Question_4,
            P.Strings.Pages_Overlay_Help_Answer_4,
            P.Strings.Pages_Overlay_Help_Question_5,
            P.Strings.Pages_Overlay_Help_Answer_5,
            P.Strings.Pages_Overlay_Help_Question_6,
            P.Strings.Pages_Overlay_Help_Answer_6,
            P.Strings.Pages_Overlay_Help_Question_7,
            P.Strings.Pages_Overlay_Help_Answer_7
        };

        public OverlayHelp()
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
            var panel = sender as StackPanel;
            // Only a StackPanel sender is filled; any other sender leaves the handler doing
            // nothing.
            if (panel != null)
            {
                // Steps by two so that each pass consumes one pair. The 14 entries above give 7
                // grids, with x = 0, 2, …, 12.
                for (var x = 0; x < m_faq.Count(); x += 2)
                {
                    var grid = new Controls.Grid();
                    grid.Style = Application.Current.Resources["DS.Grid.Overlay.Help.QA"] as Style;
                    // Fixed labels from P.Strings.Pages_Overlay_Help_Question and
                    // P.Strings.Pages_Overlay_Help_Answer sit in column 0, and the pair's own text
                    // sits in column 2. The question uses row 0 and the answer uses row 2.
                    var paragraph_question = new TextBlock();
                    Grid.SetColumn(paragraph_question, 0);
                    Grid.SetRow(paragraph_question, 0);
                    paragraph_question.Style = Application.Current.Resources["DS.TextBlock.Paragraph.Help.Q"] as Style;
                    paragraph_question.Text = P.Strings.Pages_Overlay_Help_Question;
                    grid.Children.Add(paragraph_question);
                    var paragraph_question_content = new TextBlock();
                    Grid.SetColumn(paragraph_question_content, 2);
                    Grid.SetRow(paragraph_question_content, 0);
                    paragraph_question_content.Style = Application.Current.Resources["DS.TextBlock.Paragraph.Help.Q"] as Style;
                    paragraph_question_content.Text = m_faq[x];
                    grid.Children.Add(paragraph_question_content);
                    var paragraph_answer = new TextBlock();
                    Grid.SetColumn(paragraph_answer, 0);
                    Grid.SetRow(paragraph_answer, 2);
                    paragraph_answer.Style = Application.Current.Resources["DS.TextBlock.Paragraph.Help.A"] as Style;
                    paragraph_answer.Text = P.Strings.Pages_Overlay_Help_Answer;
                    grid.Children.Add(paragraph_answer);
                    var paragraph_answer_content = new TextBlock();
                    Grid.SetColumn(paragraph_answer_content, 2);
                    Grid.SetRow(paragraph_answer_content, 2);
                    paragraph_answer_content.Style = Application.Current.Resources["DS.TextBlock.Paragraph.Help.A"] as Style;
                    paragraph_answer_content.Text = m_faq[x + 1];
                    grid.Children.Add(paragraph_answer_content);
                    // Grids are appended in array order, so the FAQ shows in the same order as
                    // m_faq.
                    panel.Children.Add(grid);
                }
                var scroller = panel.Parent as Scroller;                            // Scroller control uses stack panel Loaded event to know if reset back to top of content area is needed
                if (scroller != null) scroller.ContentLoaded();
            }
        }
    }
}
