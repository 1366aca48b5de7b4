/*
 * Picks the row style for a grid row from the parity of a CriteriaContact's Batch, so rows of
 * consecutive batches alternate between the two styles assigned to its properties. Items of any
 * other type get a null style.
 */
using GalroLin.Models.App;
using System.Windows;
using System.Windows.Controls;

namespace GalroLin.Controls
{
    public class CriteriaContactRowStyleSelector : StyleSelector
    {
        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is CriteriaContact criteriaContact)
            {
                // Testing for != 0 rather than == 1 also treats negative odd batches, whose
                // remainder is -1, as odd.
                if ((criteriaContact.Batch % 2) != 0)
                {
                    //Odd
                    return HsCriteriaContactOddRowStyle;
                }
                else
                {
                    return HsCriteriaContactEvenRowStyle;
                }
            }

            return null;
        }

        public Style HsCriteriaContactOddRowStyle { get; set; }
        public Style HsCriteriaContactEvenRowStyle { get; set; }
    }
}
