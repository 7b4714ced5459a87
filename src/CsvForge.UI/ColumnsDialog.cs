/*
 * Lets the user tick, rename and reorder the columns of a header and turns the choice into a
 * recipe. Each list item keeps its original column index in Tag, so BuildRecipe can emit a select
 * step by original position and then a rename step by the position the column takes after that
 * select.
 */
using System.Collections.Generic;
using System.Linq;

namespace CsvForge.UI
{
    internal sealed class ColumnsDialog : OpDialog
    {
        /// <summary>
        /// Header as passed in; BuildRecipe compares each kept item's edited text with the entry at
        /// its Tag index to find renamed columns.
        /// </summary>
        private readonly string[] _original;

        private readonly System.Windows.Forms.ListView _list = new System.Windows.Forms.ListView
        {
            View = System.Windows.Forms.View.Details,
            CheckBoxes = true,
            LabelEdit = true,
            FullRowSelect = true,
            HideSelection = false,
            Height = 230,
            Width = 520,
            HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None
        };

        public ColumnsDialog(string[] header, string folder)
            : base("Choose, rename and reorder columns", "Save", folder, "{input}_columns", true, true)
        {
            _original = header;
            _list.Columns.Add("Column", 480);
            for (int i = 0; i < header.Length; i++)
                _list.Items.Add(new System.Windows.Forms.ListViewItem(header[i]) { Checked = true, Tag = i });
            AddNote("Untick a column to leave it out. Select a column and press F2 (or click its name again) to rename it. Use the buttons to move it.");
            Body.Controls.Add(_list);
            var move = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
            var up = new System.Windows.Forms.Button { Text = "Move up", AutoSize = true };
            up.Click += (_, _) => Move(-1);
            var down = new System.Windows.Forms.Button { Text = "Move down", AutoSize = true };
            down.Click += (_, _) => Move(1);
            move.Controls.AddRange(new System.Windows.Forms.Control[] { up, down });
            Body.Controls.Add(move);
        }

        /// <summary>
        /// Shifts the one selected item by d places (-1 up, 1 down). It does nothing when no item
        /// or several items are selected, or when the item is already at that end. The item is
        /// selected again after the reinsert, so repeated presses keep moving the same column.
        /// </summary>
        private void Move(int d)
        {
            if (_list.SelectedItems.Count != 1) return;
            var item = _list.SelectedItems[0];
            int i = item.Index, to = i + d;
            if (to < 0 || to >= _list.Items.Count) return;
            _list.Items.RemoveAt(i);
            _list.Items.Insert(to, item);
            item.Selected = true;
        }

        protected override CsvForge.Engine.Recipes.Recipe BuildRecipe()
        {
            var kept = _list.Items.Cast<System.Windows.Forms.ListViewItem>().Where(x => x.Checked).ToList();
            if (kept.Count == 0) throw new InputProblem("Keep at least one column.");
            var recipe = new CsvForge.Engine.Recipes.Recipe();
            recipe.Steps.Add(new CsvForge.Engine.Recipes.RecipeStep
            {
                Op = "select",
                Columns = kept.Select(x => "#" + ((int)x.Tag + 1)).ToList()
            });
            var map = new Dictionary<string, string>();
            for (int i = 0; i < kept.Count; i++)
            {
                string original = _original[(int)kept[i].Tag];
                // Rename keys use the position after the select step, not the original index.
                // Example: header A,B,C with A unticked, and C moved up and renamed Code, gives
                // select #3,#2 and then rename #1 to Code.
                if (kept[i].Text != original) map["#" + (i + 1)] = kept[i].Text;
            }
            if (map.Count > 0)
                recipe.Steps.Add(new CsvForge.Engine.Recipes.RecipeStep { Op = "rename", Map = map });
            return recipe;
        }
    }
}
