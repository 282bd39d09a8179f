/*
 * Shows a dialog with a title, a scrollable body, an optional progress bar and up to two buttons.
 * Each part is driven by a dependency property whose change callback copies the value into a named
 * element and collapses that element when the value is null or empty. The body paragraph is not a
 * named element: Modal_LayoutUpdated finds it by walking the scroll viewer content, and then
 * replays the Text or TextItems callback to fill it. Runs styled as links get static mouse
 * handlers that recolor them through one pressed-link field shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Intel.DS.CameraCalibrator.Controls
{
    public partial class Modal : UserControl
    {
        // Static member declaration
        private static DependencyProperty titleProperty = DependencyProperty.Register("Title", typeof(String), typeof(Modal), new PropertyMetadata(null, new PropertyChangedCallback(OnTitleChanged)));
        /// <summary>
        /// Text and TextItems both write into the same small paragraph, so whichever changes last
        /// replaces the other's content; when the paragraph is first found, TextItems wins if it is
        /// non-null.
        /// </summary>
        private static DependencyProperty textProperty = DependencyProperty.Register("Text", typeof(String), typeof(Modal), new PropertyMetadata(null, new PropertyChangedCallback(OnTextChanged)));
        private static DependencyProperty textItemsProperty = DependencyProperty.Register("TextItems", typeof(List<Inline>), typeof(Modal), new PropertyMetadata(null, new PropertyChangedCallback(OnTextItemsChanged)));
        private static DependencyProperty progressVisibilityProperty = DependencyProperty.Register("ProgressVisibility", typeof(Boolean), typeof(Modal), new PropertyMetadata(false, new PropertyChangedCallback(OnProgressVisibilityChanged)));
        private static DependencyProperty progressValueProperty = DependencyProperty.Register("ProgressValue", typeof(Double), typeof(Modal), new PropertyMetadata((double)0, new PropertyChangedCallback(OnProgressValueChanged)));
        private static DependencyProperty positiveButtonTextProperty = DependencyProperty.Register("PositiveButtonText", typeof(String), typeof(Modal), new PropertyMetadata(null, new PropertyChangedCallback(OnPositiveButtonTextChanged)));
        private static DependencyProperty negativeButtonTextProperty = DependencyProperty.Register("NegativeButtonText", typeof(String), typeof(Modal), new PropertyMetadata(null, new PropertyChangedCallback(OnNegativeButtonTextChanged)));
        private static RoutedEvent positiveButtonEvent = EventManager.RegisterRoutedEvent("PositiveButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Modal));
        private static RoutedEvent negativeButtonEvent = EventManager.RegisterRoutedEvent("NegativeButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Modal));
        /// <summary>
        /// Shared by every Modal instance: holds the link Run on which the left button went down
        /// and has not been released, or null. A Run whose Tag is set to itself records the same
        /// pressed state on the Run.
        /// </summary>
        private static object s_pressedLink = null;
        
        // Root members
        private TextBlock m_modalParagraphSmall = null;

        // Constructor
        public Modal()
        {
            // InitializeComponent must run first because it creates the named elements used below;
            // the static pressed link is then cleared for every instance, not just this one.
            this.InitializeComponent();
            
            // Set default value
            s_pressedLink = null;
            // Change callbacks fire only when a value differs from the old one, and the string
            // properties default to null, so an unset title or button is never handled by them;
            // these lines start those elements empty and collapsed instead.
            modalParagraphLarge.Text = "";
            modalButtonPositive.Content = "";
            modalButtonNegative.Content = "";

            modalParagraphLarge.Visibility = Visibility.Collapsed;
            modalButtonPositive.Visibility = Visibility.Collapsed;
            modalButtonNegative.Visibility = Visibility.Collapsed;

            // Register the handlers that size the scroll viewer and get the modalParagraphSmall pointer.
            this.IsVisibleChanged += Modal_IsVisibleChanged;
            this.LayoutUpdated += Modal_LayoutUpdated;
        }

        public String Title 
        {
            get { return (String)GetValue(titleProperty); }
            set { SetValue(titleProperty, value); }
        }

        public String Text 
        {
            get { return (String)GetValue(textProperty); }
            set { SetValue(textProperty, value); }
        }

        /// <summary>
        /// The list is read only in the change callback, so adding to the same list instance later
        /// shows nothing new until a different list is assigned.
        /// </summary>
        public List<Inline> TextItems 
        {
            get { return (List<Inline>)GetValue(textItemsProperty); }
            set { SetValue(textItemsProperty, value); }
        }

        public Boolean ProgressVisibility 
        {
            get { return (Boolean)GetValue(progressVisibilityProperty); }
            set { SetValue(progressVisibilityProperty, value); }
        }

        public Double ProgressValue 
        {
            get { return (Double)GetValue(progressValueProperty); }
            set { SetValue(progressValueProperty, value); }
        }

        public String PositiveButtonText 
        {
            get { return (String)GetValue(positiveButtonTextProperty); }
            set { SetValue(positiveButtonTextProperty, value); }
        }

        public String NegativeButtonText 
        {
            get { return (String)GetValue(negativeButtonTextProperty); }
            set { SetValue(negativeButtonTextProperty, value); }
        }

        public event RoutedEventHandler PositiveButtonClick
        {
            add { if (null != value) AddHandler(positiveButtonEvent, value); }
            remove { if (null != value) RemoveHandler(positiveButtonEvent, value); }
        }

        public event RoutedEventHandler NegativeButtonClick
        {
            add { if (null != value) AddHandler(negativeButtonEvent, value); }
            remove { if (null != value) RemoveHandler(negativeButtonEvent, value); }
        }

        private static void OnTitleChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            if(modal != null)
            {
                modal.modalParagraphLarge.Text = modal.Title;
                // Null and "" both collapse the large paragraph, so an empty title takes no space.
                modal.modalParagraphLarge.Visibility = (modal.Title != null && modal.Title != "" ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        private static void OnTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            // Does nothing until Modal_LayoutUpdated has found the paragraph; that method then
            // calls this again, so a Text set earlier is not lost.
            if(modal != null && modal.m_modalParagraphSmall != null)
            {
                modal.m_modalParagraphSmall.Text = modal.Text;
                modal.m_modalParagraphSmall.Visibility = (modal.Text != null && modal.Text != "" ? Visibility.Visible : Visibility.Collapsed);

                // Only null counts as unloaded: an empty string still calls ContentLoaded even
                // though the paragraph is collapsed.
                if(modal.Text != null)
                {
                    modal.modalScrollviewer.ContentLoaded();
                }
                else
                {
                    modal.modalScrollviewer.ContentUnloaded();
                }
            }
        }

        private static void OnTextItemsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            if (modal != null && modal.m_modalParagraphSmall != null)
            {
                // Clearing first makes the paragraph show exactly the new list; a null list leaves
                // it empty.
                modal.m_modalParagraphSmall.Inlines.Clear();
                if (modal.TextItems != null)
                {
                    foreach (var i in modal.TextItems)
                    {
                        // Only inlines whose Style is the application's DS.Run.Link resource get
                        // link handling; any other inline is added unchanged.
                        if (Application.Current.Resources["DS.Run.Link"].Equals(i.Style))
                        {
                            // Clearing Tag cancels a press left over from an earlier display of
                            // this Run.
                            i.Tag = null;
                            // Handlers from an earlier display are removed first, so each runs once.
                            i.MouseEnter -= InlineLink_MouseEnter;
                            i.MouseLeave -= InlineLink_MouseLeave;
                            i.MouseDown -= InlineLink_MouseDown;
                            i.MouseUp -= InlineLink_MouseUp;
                            i.MouseEnter += InlineLink_MouseEnter;
                            i.MouseLeave += InlineLink_MouseLeave;
                            i.MouseDown += InlineLink_MouseDown;
                            i.MouseUp += InlineLink_MouseUp;
                        }

                        modal.m_modalParagraphSmall.Inlines.Add(i);
                    }
                }

                // Unlike Text, an empty list also collapses the paragraph, yet ContentLoaded is
                // still called below because only null counts as unloaded.
                modal.m_modalParagraphSmall.Visibility = (modal.TextItems != null && modal.TextItems.Count != 0 ? Visibility.Visible : Visibility.Collapsed);

                if (modal.TextItems != null)
                {
                    modal.modalScrollviewer.ContentLoaded();
                }
                else
                {
                    modal.modalScrollviewer.ContentUnloaded();
                }
            }
        }

        private static void OnProgressVisibilityChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            if (modal != null)
            {
                modal.progress.Visibility = (modal.ProgressVisibility ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        private static void OnProgressValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            if (modal != null)
            {
                // ProgressValue is a fraction of the background's width: 0.25 on a 400-pixel
                // background gives a 100-pixel bar. Width is set only when the value changes, from
                // ActualWidth at that moment.
                modal.progressBar.Width = modal.progressBarBackground.ActualWidth * modal.ProgressValue;
            }
        }
        
        /***************** Mouse Handlers *****************/
        private static void InlineLink_MouseEnter(object sender, MouseEventArgs e)
        {
            Run run = sender as Run;
            if (run != null)
            {
                // The pressed color returns only when the pointer comes back onto the link that
                // was pressed while the left button is still down. Tag is checked as well because
                // OnTextItemsChanged clears it on re-display while s_pressedLink may still point
                // at the Run.
                if (s_pressedLink == sender && run.Tag == sender && e.LeftButton == MouseButtonState.Pressed)
                {
                    run.Foreground = (SolidColorBrush)Application.Current.Resources["DS.Brush.Run.Link.Pressed.Foreground"];
                }
                else
                {
                    run.Foreground = (SolidColorBrush)Application.Current.Resources["DS.Brush.Run.Link.Hover.Foreground"];
                }
            }
        }
        private static void InlineLink_MouseLeave(object sender, MouseEventArgs e)
        {
            Run run = sender as Run;
            if (run != null)
            {
                // Leaving always restores the normal color, even mid-press; the pressed state is
                // kept, so re-entering shows pressed again.
                run.Foreground = (SolidColorBrush)Application.Current.Resources["DS.Brush.Run.Link.Normal.Foreground"];
            }
        }
        private static void InlineLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Run run = sender as Run;
            if (run != null)
            {
                run.Foreground = (SolidColorBrush)Application.Current.Resources["DS.Brush.Run.Link.Pressed.Foreground"];
                // Tag and s_pressedLink both record this Run as pressed; MouseEnter needs both to
                // match.
                run.Tag = sender;
                s_pressedLink = sender;
            }
        }
        private static void InlineLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Run run = sender as Run;
            // A release over any link other than the pressed one is ignored here, leaving
            // Grid_MouseUp to clear the press.
            if (run != null && s_pressedLink == sender)
            {
                run.Foreground = (SolidColorBrush)Application.Current.Resources["DS.Brush.Run.Link.Normal.Foreground"];
                run.Tag = null;
                s_pressedLink = null;
            }
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clears the press whatever element the release happened over, so a later MouseEnter
            // on the old link shows hover rather than pressed; Foreground is not touched here.
            Run run = s_pressedLink as Run;
            if (run != null)
            {
                run.Tag = null;
            }
            s_pressedLink = null;
        }

        private static void OnPositiveButtonTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            if(modal != null)
            {
                modal.modalButtonPositive.Content = modal.PositiveButtonText;
                // Null or empty text collapses the button, so a dialog can show zero, one or two
                // buttons.
                modal.modalButtonPositive.Visibility = (modal.PositiveButtonText != null && modal.PositiveButtonText != "" ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        private static void OnNegativeButtonTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            Modal modal = dependencyObject as Modal;
            if(modal != null)
            {
                modal.modalButtonNegative.Content = modal.NegativeButtonText;
                modal.modalButtonNegative.Visibility = (modal.NegativeButtonText != null && modal.NegativeButtonText != "" ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        private void modalButtonPositive_Click(object sender, RoutedEventArgs e)
        {
            // A new bubbling event is raised with this control as source, so ancestors can handle
            // it without reaching the inner button.
            RaiseEvent(new RoutedEventArgs(positiveButtonEvent));
        }

        private void modalButtonNegative_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(negativeButtonEvent));
        }

        private void Modal_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Limit the scroll viewer to 60% of the control height when it becomes visible.
            if (this.IsVisible)
            {
                // Example: a control 500 pixels tall caps the scroll viewer at 300. The cap is
                // taken only when visibility turns on, so resizing while shown keeps the old cap.
                modalScrollviewer.MaxHeight = this.ActualHeight * 0.6;
            }
        }

        private void Modal_LayoutUpdated(object sender, EventArgs e)
        {
            // The search repeats on each layout pass until a TextBlock is found, and never runs
            // again for this instance after that.
            if(m_modalParagraphSmall == null)
            {
                // Search the visual tree for the paragraphText element
                DependencyObject dependencyObject = modalScrollviewer.GetContent();
		
                if(dependencyObject != null)
                {
                    TextBlock textBlock = null;

                    // Only child 0 is followed at each level, so a TextBlock in any later sibling
                    // is never reached; a chain that ends without one leaves the field null for
                    // the next pass.
                    while(VisualTreeHelper.GetChildrenCount(dependencyObject) > 0)
                    {
                        DependencyObject childDependencyObject = VisualTreeHelper.GetChild(dependencyObject, 0);

                        textBlock = childDependencyObject as TextBlock;

                        if (textBlock != null)
                        {
                            // Store the pointer for textBlock locally
                            m_modalParagraphSmall = textBlock;
                            
                            // Trigger the textChanged callback to load the Text and Hyperlink into the TextBlock.
                            if (TextItems != null)
                            {
                                // The callbacks ignore their args, so an empty
                                // DependencyPropertyChangedEventArgs is enough to replay them;
                                // TextItems takes precedence over Text here.
                                OnTextItemsChanged(this, new DependencyPropertyChangedEventArgs());
                            }
                            else
                            {
                                OnTextChanged(this, new DependencyPropertyChangedEventArgs());
                            }
                            break;
                        }
                        else
                        {
                            dependencyObject = childDependencyObject;
                        }
                    }
                }
            }
        }
    }
}
