/*
 * GalroLinClass maps one class record from JSON and builds display text from it. AllBlocks joins
 * the block names, FullClassName combines name, code, course and blocks, and ToString lists every
 * mapped field with labels. Only IsSelected notifies when set.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class GalroLinClass : BaseModel
    {
        #region Properties

        /// <summary>
        /// The key pelvania_id must stay as written, or deserialising leaves the id null.
        /// </summary>
        [JsonProperty("pelvania_id")] public string GalroLinId { get; set; }
        [JsonProperty("sims_class_ids")] public List<int> SimsId { get; set; }
        [JsonProperty("blocks")] public List<string> Blocks { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("course")] public string Course { get; set; }
        /// <summary>
        /// Recomputed from Blocks on every read. For example, ["A", "B"] gives "A, B", and an empty
        /// list gives an empty string.
        /// </summary>
        public string AllBlocks => Blocks.IsEmpty() ? string.Empty : string.Join(", ", Blocks);

        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public string FullClassName
        {
            get
            {
                // With Name "Maths", Code "M1", Course "GCSE" and blocks A and B, this yields
                // "Maths (M1) - GCSE - Blocks: A, B". Without blocks the text stops after the
                // course, and any null part is concatenated as empty text.
                var name = Name + " (" + Code + ") - " + Course;
                if (AllBlocks.IsNotNullOrWhiteSpace()) name = name + " - Blocks: " + AllBlocks;
                return name;
            }
        }

        #endregion

        public override string ToString()
        {
            // Null lists become empty text here; for example, SimsId [4, 9] prints as '4, 9'.
            var simsId = SimsId == null ? string.Empty : string.Join(", ", SimsId.Select<int, string>(x => x.ToString()).ToArray());
            var blocks = Blocks == null ? string.Empty : string.Join(", ", Blocks.Select(x => x.ToString()).ToArray());
            return $"Admissions+ Id: '{GalroLinId}', SIMS Id: '{simsId}', Name: '{Name}', Code: '{Code}', Blocks: '{blocks}', Course: '{Course}'";
        }
    }
}
