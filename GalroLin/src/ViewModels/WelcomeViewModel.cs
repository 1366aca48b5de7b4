/*
 * Supplies the fixed feature entries a welcome screen can show. MainFeatures groups the
 * data-transfer features under three headings, and OtherFeatures lists three further entries that
 * carry no description.
 */
using GalroLin.Models.App;
using Common.ViewModels;
using System.Collections.Generic;

namespace GalroLin.ViewModels
{
    public class WelcomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds three groups with two, two and one feature; each AppFeature has a Title for
        /// display, a separate Feature string, a description and an image path.
        /// </summary>
        public List<AppFeatureGroup> MainFeatures { get; set; } = new List<AppFeatureGroup>()
        {
             new AppFeatureGroup ()
             {
                 // Covers moving application data both ways between the two systems, as the two
                 // descriptions below state.
                 Title = "Applicant & Student Data",

                 FeatureGroups = new List<AppFeature>()
                 {
                     new AppFeature()
                     {
                         // Long descriptions are joined with + into one string constant at compile
                         // time; each image path starts with a slash and points under
                         // Assets/Images/AppFeatures.
                         Title = "Import Applications from A+ to SIMS",
                         Feature = "Import Applications",
                         Description = "Once your applications are completed, use this area to import information " +
                                       "from Admissions+ into SIMS. This can be information about your students or their contacts.",
                         Image = "/Assets/Images/AppFeatures/ImportApplication.png"
                     },
                    new AppFeature()
                     {
                         Title = "Export Applications from SIMS to A+",
                         Feature = "Export Applications",
                         Description = "Use this to to pre-populate Admissions+ with the data of students already " +
                                       "in SIMS. For example, you can import internal Year 11s and send them an welcome " +
                                       "email so they can apply for Sixth Form.",
                         Image = "/Assets/Images/AppFeatures/ExportApplication.png"
                     }
                 }
             },

            new AppFeatureGroup ()
             {
                 Title = "Classes & Tutor Groups",

                 FeatureGroups = new List<AppFeature>()
                 {
                     new AppFeature()
                     {
                         // Title and Feature are the same text for this entry and for the
                         // transition data entry, but differ for the other three in this list.
                         Title = "Import Class Options",
                         Feature = "Import Class Options",
                         Description = "Once you have enrolled applicants into classes on Admissions+, use this area " +
                                       "to transfer those choices into SIMS so their timetables can be built.",
                         Image = "/Assets/Images/AppFeatures/ImportClass.png"
                     },
                     new AppFeature()
                     {
                         Title = "Add Students to Tutor Groups",
                         Feature = "Add Students to Groups",
                         Description = "Transfers data from the A+ \"Sorting Hat\" feature into SIMS so you can place " +
                                       "students into tutor groups, houses and other groups.",
                         Image = "/Assets/Images/AppFeatures/AddStudentsToGroups.png"
                     }
                 }
             },

            new AppFeatureGroup ()
             {
                 Title = "Transition Data",

                 FeatureGroups = new List<AppFeature>()
                 {
                     new AppFeature()
                     {
                         // This is the only feature in its group, so this group's FeatureGroups
                         // list has one entry.
                         Title = "Import Transition Data",
                         Feature = "Import Transition Data",
                         Description = "Transfer information you have collected from feeder schools via the Transition module directly into SIMS.",
                         Image = "/Assets/Images/AppFeatures/ImportTransitionData.png"
                     }
                 }
             }
        };

        /// <summary>
        /// Set at construction like MainFeatures, and replaceable through its public setter, which
        /// raises no change notification.
        /// </summary>
        public List<AppFeature> OtherFeatures { get; set; } = new List<AppFeature>()
        {
            new AppFeature()
            {
                // These entries set only Title, Feature and Image, so Description keeps whatever
                // default AppFeature gives it.
                Title = "Dashboard",
                Feature = "Dashboard",
                Image = "/Assets/Images/AppFeatures/Dashboard.png"
            },
            new AppFeature()
            {
                Title = "Reports",
                Feature = "Reports",
                Image = "/Assets/Images/AppFeatures/Report.png"
            },
            new AppFeature()
            {
                Title = "Settings",
                Feature = "Settings",
                Image = "/Assets/Images/AppFeatures/Settings.png"
            }
        };
    }
}
