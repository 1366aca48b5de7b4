/*
 * Holds the outcome of a sync: public lists of warnings, errors, info, debug and success messages,
 * record ids, and a success flag. The list fields have no initializers, so they stay null until a
 * caller assigns them. Error extends SyncMessage, which extends Analytic, and each class adds one
 * field to its base.
 */
using System;
using System.Collections.Generic;
using static GalroLin.Helpers.Enums;
using static GalroLin.Models.Sims.SimsIds;

namespace GalroLin.Processes.Common
{
    public class SyncResult
    {
        public List<SyncMessage> Warnings;
        public List<Error> Errors;
        public List<string> Info;
        public List<string> Debugs;
        public List<Record> SimsIds;
        public List<string> Successes;
        public bool IsSuccess { get; set; }
    }

    public class Error : SyncMessage
    {
        public Error(string message, AnalyticCategories category = AnalyticCategories.None,
            AnalyticTypes type = AnalyticTypes.None, Exception exception = null) : base(message, category, type)
        {
            // An exception is optional and stays null when the error has only a message.
            Exception = exception;
        }

        public Exception Exception { get; set; }
    }

    public class SyncMessage : Analytic
    {
        public SyncMessage(string message, AnalyticCategories category = AnalyticCategories.None,
            AnalyticTypes type = AnalyticTypes.None) : base(category, type)
        {
            Message = message;
        }

        public string Message { get; set; }
    }

    public class Analytic
    {
        public Analytic(AnalyticCategories category = AnalyticCategories.None, AnalyticTypes type = AnalyticTypes.None)
        {
            // Enum values are stored as their names, so the default None becomes the string
            // "None".
            Category = category.ToString();
            Type = type.ToString();
        }

        public string Category { get; set; }
        public string Type { get; set; }
    }
}
