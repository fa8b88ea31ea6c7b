/*
 * Shows the stored presets and their rules as a tree and lets the user pick one rule. When Done
 * succeeds, that rule's JSON is returned in joRuleToImport with DialogResult true. The constructor
 * parses the Presets setting and skips the "- Blank -" preset. It resolves each rule's Move text
 * to a move of the parent window's global controller. Selecting a tree item enables Done only for
 * rule nodes, and double-clicking a rule acts like Done. The zoom buttons and the double-click
 * step or reset the slZoom slider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BriroFen.gui
{
    /// <summary>
    /// Interaction logic for ImportRule.xaml
    /// </summary>
    public partial class ImportRule : Window
    {
        private MainWindow parentWindow;
        /// <summary>
        /// Parsed Presets setting; each item of its Presets array is read for Name and Rules.
        /// </summary>
        private JObject joPresetCollection;
        /// <summary>
        /// Holds the selected rule's JSON object after a successful Done; Cancel sets it to null.
        /// </summary>
        public JObject joRuleToImport;

        public ImportRule(MainWindow pWin)
        {
            parentWindow = pWin;
            InitializeComponent();

            List<ImportPreset> ips = new List<ImportPreset>();
            // Empty fallback, so the loop below runs zero times when the stored setting cannot be
            // parsed.
            joPresetCollection = JObject.Parse("{ \"Presets\":[] }");
            try
            {
                joPresetCollection = JObject.Parse(BriroFen.Properties.Settings.Default.Presets);
            }
            catch
            {
                //just use the default
            }

            // Each name is looked up again with First below. With duplicate names, every duplicate
            // gets the rules of the first preset that has that name.
            foreach (string sPresetName in joPresetCollection["Presets"].Select(p => (string)p["Name"]))
            {
                if (!sPresetName.Equals("- Blank -"))
                {
                    ImportPreset ip = new ImportPreset();
                    ip.Name = sPresetName;

                    foreach (JObject jR in (JArray)joPresetCollection["Presets"].First(p => (string)p["Name"] == sPresetName)["Rules"])
                    {
                        string sRuleName = (string)jR.SelectToken("Name");
                        // Starts at the first move. The loop has no break, so the last move whose
                        // sDesc equals the stored Move text wins, and an unknown or missing Move
                        // keeps mMoves[0].
                        Controller.Move move = pWin.cGlobalController.mMoves[0];
                        string sMove = (string)jR.SelectToken("Move");
                        foreach (Controller.Move m in pWin.cGlobalController.mMoves)
                        {
                            if (m.sDesc == sMove)
                            {
                                move = m;
                            }
                        }
                        string sMessage = (string)jR.SelectToken("Send");
                        // The whole JObject is kept so Done_Click can hand back the rule exactly
                        // as stored.
                        ip.Rules.Add(new ImportPresetRule
                        {
                            Name = sRuleName,
                            Move = move,
                            MidiMessageName = sMessage,
                            JSON = jR
                        });
                    }

                    ips.Add(ip);
                    // Sorting after each add uses ImportPreset's own ordering; the final order
                    // equals one sort at the end.
                    ips.Sort();
                }
            }

            tvRules.ItemsSource = ips;
        }

        ~ImportRule()
        {
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            // Preset nodes can also be selected, but only a rule node yields a result. Anything
            // else returns false.
            if (tvRules.SelectedItem is ImportPresetRule)
            {
                this.DialogResult = true;
                this.joRuleToImport = ((ImportPresetRule)tvRules.SelectedItem).JSON;
            } else
            {
                this.DialogResult = false;
            }
            
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            joRuleToImport = null;
            this.DialogResult = false;
            this.Close();
        }
        private void RulesZoomOut_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Steps by LargeChange; the Slider keeps Value within its Minimum and Maximum.
            slZoom.Value -= slZoom.LargeChange;
        }

        private void RulesZoomIn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            slZoom.Value += slZoom.LargeChange;
        }

        /// <summary>
        /// Double-clicking the slider resets it to 1.0.
        /// </summary>
        private void slZoom_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((Slider)sender).Value = 1.0;
        }

        private void ImportRuleWindow_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Keeps Done enabled only while a rule, not a preset, is selected.
        /// </summary>
        private void tvRules_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
           
            if(e.NewValue is ImportPresetRule)
            {
                btDone.IsEnabled = true;
            } else
            {
                btDone.IsEnabled = false;
            }
        }

        /// <summary>
        /// Double-clicking a preset node does nothing here.
        /// </summary>
        private void tvRules_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (tvRules.SelectedValue is ImportPresetRule)
            {
                Done_Click(sender, e);
            }
        }
    }
}
