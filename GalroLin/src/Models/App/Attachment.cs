/*
 * Holds a file attachment's name and path, with no JSON mapping.
 */
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class Attachment : BaseModel
    {                
        public string Name { get; set; }

        public string Path { get; set; }
    }
}
