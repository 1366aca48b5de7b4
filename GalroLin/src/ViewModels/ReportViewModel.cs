/*
 * Lists the run reports that A+ stores for a form, with one bound collection per run category.
 * LoadReports calls LoadReportFiles once for each category in turn. Each call pages through the
 * server's reports endpoint and blocks until every page is read. Its result then replaces the
 * matching collection, so each bound list changes once per reload. A failed page sets
 * ErrorMessage, and no successful page clears it, so after LoadReports it holds the message of the
 * last failure across all five categories, if there was one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// Lists the run reports that A+ stores for an application form, one list per kind of run.
    /// </summary>
    public class ReportViewModel : ApplicationFormViewModel
    {
        private ObservableCollection<ImportApplicationServerFile> _importApplicationsFiles;
        public ObservableCollection<ImportApplicationServerFile> ImportApplicationsFiles
        {
            get => _importApplicationsFiles;
            set => SetProperty(ref _importApplicationsFiles, value);
        }

        private ObservableCollection<ExportApplicationServerFile> _exportApplicationsFiles;
        public ObservableCollection<ExportApplicationServerFile> ExportApplicationsFiles
        {
            get => _exportApplicationsFiles;
            set => SetProperty(ref _exportApplicationsFiles, value);
        }

        private ObservableCollection<ImportClassServerFile> _importClassesFiles;
        public ObservableCollection<ImportClassServerFile> ImportClassesFiles
        {
            get => _importClassesFiles;
            set => SetProperty(ref _importClassesFiles, value);
        }

        private ObservableCollection<ImportTransitionDataServerFile> _importTransitionDataFiles;
        public ObservableCollection<ImportTransitionDataServerFile> ImportTransitionDataFiles
        {
            get => _importTransitionDataFiles;
            set => SetProperty(ref _importTransitionDataFiles, value);
        }

        private ObservableCollection<AddStudentsToGroupsServerFile> _addStudentsToGroupsFiles;
        public ObservableCollection<AddStudentsToGroupsServerFile> AddStudentsToGroupsFiles
        {
            get => _addStudentsToGroupsFiles;
            set => SetProperty(ref _addStudentsToGroupsFiles, value);
        }

        public ReportViewModel() : base(false)
        {
        }

        /// <summary>
        /// Reloads the five lists for the form, newest first as the server sends them. The
        /// category is the type each run uploads its report under.
        /// </summary>
        public void LoadReports(string formId)
        {
            // Each category is loaded in full before the next one starts, all on the calling
            // thread, which stays blocked for the whole reload.
            ImportApplicationsFiles = LoadReportFiles<ImportApplicationServerFiles, ImportApplicationServerFile>(formId, "Import_Applications", r => r.Files);
            ExportApplicationsFiles = LoadReportFiles<ExportApplicationServerFiles, ExportApplicationServerFile>(formId, "Export_Applications", r => r.Files);
            ImportClassesFiles = LoadReportFiles<ImportClassServerFiles, ImportClassServerFile>(formId, "Import_Class_Options", r => r.Files);
            ImportTransitionDataFiles = LoadReportFiles<ImportTransitionDataServerFiles, ImportTransitionDataServerFile>(formId, "Import_Transition_Data", r => r.Files);
            AddStudentsToGroupsFiles = LoadReportFiles<AddStudentsToGroupsServerFiles, AddStudentsToGroupsServerFile>(formId, "Add_Students_To_Groups", r => r.Files);
        }

        /// <summary>
        /// Fetches every page of one category. A failed page is logged and skipped, so the list
        /// may be short but is never null.
        /// </summary>
        private ObservableCollection<TFile> LoadReportFiles<TFiles, TFile>(string formId, string category, Func<TFiles, List<TFile>> files) where TFiles : BaseServerFiles
        {
            var reportFiles = new List<TFile>();
            // Only page 1 can raise this count. If page 1 fails, the next page number exceeds it,
            // so the loop ends and the list is empty.
            var totalPages = 1;

            for (var page = 1; page <= totalPages; page++)
            {
                var queryParams = new { formId, category, per = Session.PaginationSize, page };
                // The request runs on a pool thread and GetResult blocks until it ends, so the
                // method stays synchronous for its callers.
                var (data, _, message, exception) = Task.Run(() => Session.SchoolApiUrl.Get<TFiles>("reports", queryParams)).GetAwaiter().GetResult();

                // A missing body or a missing file list counts as a failed page. Later pages are
                // still tried, so with a count of 3 and page 2 failing, the files from pages 1 and
                // 3 are kept.
                if (data == null || files(data) == null)
                {
                    Log.Event($"Cannot load the {category} reports from A+ server: {message}", exception);
                    ErrorMessage = message;
                    continue;
                }

                reportFiles.AddRange(files(data));

                // The page count arrives as text.
                if (totalPages == 1 && int.TryParse(data.TotalPage, out var pages))
                {
                    // The count comes from page 1 only, and later pages' counts are ignored. Text
                    // that doesn't parse leaves the count at 1, so only page 1 is read, and a
                    // parsed 0 also stops after page 1.
                    totalPages = pages;
                }
            }

            return reportFiles.ToObservableCollection();
        }
    }
}
