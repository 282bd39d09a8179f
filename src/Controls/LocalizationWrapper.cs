/*
 * Grid wrapper whose constructor swaps application-wide font resources for Arabic, Hebrew and
 * Chinese UI languages. It also sets right-to-left flow when the UI culture reads right to left.
 * The font keys are replaced in Application.Current.Resources, so the change reaches beyond this
 * grid's children.
 */
using Intel.DS.CameraCalibrator.Properties;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Intel.DS.CameraCalibrator.Controls
{
    internal class LocalizationWrapper : Grid
    {
        public LocalizationWrapper()
        {
            // Matching on the two-letter language name means regional variants such as ar-SA and
            // ar-EG all take the same branch.
            var branch = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            if ("ar".Equals(branch))
            {
                Application.Current.Resources["DS.Font.IntelClearLight"] = new FontFamily("Tahoma");
                Application.Current.Resources["DS.Font.IntelClearRegular"] = new FontFamily("Tahoma");
            }
            if ("he".Equals(branch))
            {
                Application.Current.Resources["DS.Font.IntelClearLight"] = new FontFamily("Levenim MT");
                Application.Current.Resources["DS.Font.IntelClearRegular"] = new FontFamily("Levenim MT");
            }
            else if ("zh".Equals(branch))
            {
                var language = CultureInfo.CurrentUICulture;
                // Walks up the culture's parent chain, for example from zh-CN to zh-Hans to zh,
                // until it finds a script-specific culture. The loop ends at the invariant
                // culture, whose parent is itself, so a chain with neither zh-Hans nor zh-Hant
                // keeps the default fonts.
                while (language != language.Parent && language != CultureInfo.InvariantCulture)
                {
                    var branchAndExt = language.Name.ToLower();
                    if ("zh-hans".Equals(branchAndExt))
                    {
                        Application.Current.Resources["DS.Font.IntelClearLight"] = new FontFamily("Microsoft YaHei");
                        Application.Current.Resources["DS.Font.IntelClearRegular"] = new FontFamily("Microsoft YaHei");
                        break;
                    }
                    else if ("zh-hant".Equals(branchAndExt))
                    {
                        Application.Current.Resources["DS.Font.IntelClearLight"] = new FontFamily("Microsoft JhengHei");
                        Application.Current.Resources["DS.Font.IntelClearRegular"] = new FontFamily("Microsoft JhengHei");
                        break;
                    }
                    language = language.Parent;
                }
            }

            // Flow direction comes from the full UI culture's text info, not from the language
            // branch chosen above.
            this.FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
    }
}
