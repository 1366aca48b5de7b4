/*
 * Describes one library by name, full name, file path and System.Version, with no JSON mapping.
 */
using System;
using Common.Models;

namespace GalroLin.Models.App
{
    public class AppLibrary : BaseModel
    {
        public string Name { get; set; }

        public string FullName { get; set; }

        public string Path { get; set; }

        public Version Version { get; set; }
    }
}
