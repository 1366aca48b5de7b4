/*
 * A grid data column that refuses filtering, sorting, grouping and editing, so the grid disables
 * those actions for every column of this type regardless of the row item.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Common.Controls
{
    public class HsGridViewCustomColumn : GridViewDataColumn
    {
        #region Public Overrides

        public override bool CanFilter()
        {
            return false;
        }

        public override bool CanSort()
        {
            return false;
        }

        public override bool CanGroup()
        {
            return false;
        }

        public override bool CanEdit(object item)
        {
            return false;
        }

        #endregion
    }
}
