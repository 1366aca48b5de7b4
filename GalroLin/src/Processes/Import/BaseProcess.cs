using System;
using System.Collections.Generic;
using System.Linq;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using static GalroLin.Models.Sims.SimsIds;
using GalroLin.Processes.Common;
using Common.Extensions;
using JetBrains.Annotations;
using SIMS.Entities;

namespace GalroLin.Processes.Import
{
    /// <summary>
    /// Base class for processes that will import data from Admissions+ to SIMS. This class will contain helper methods which can be used by subclasses
    /// </summary>
    public class BaseProcess
    {
        /// <summary>
        /// Holds SIMS error messages
        /// </summary>
        protected List<SyncMessage> Warnings;

        /// <summary>
        /// Holds the A+ errors for sub classes to add. Usually will call Fail() to return the list of errors to indicate process failure
        /// </summary>
        protected List<Error> Errors;

        /// <summary>
        /// Holds the A+ information for sub classes to add. Usually will call Success() to return the list of information
        /// </summary>
        protected List<string> Info;

        /// <summary>
        /// Holds the A+ debug for sub classes to add.
        /// </summary>
        protected List<string> Debugs;

        /// <summary>
        /// Holds the information of SIMS objects that are successfully imported
        /// </summary>
        protected List<Record> SimsIds;

        /// <summary>
        /// Holds the information of processes that are successfully imported
        /// </summary>
        protected List<string> Successes;

        /// <summary>
        /// Holds the list of SIMS error messages that have already been added. This is needed because the SIMS user message handler can be called several times
        /// with the same SIMS error message
        /// </summary>
        protected List<string> AddedSimsErrorMessages;

        /// <summary>
        /// Instantiates a new instance of Import Process
        /// </summary>
        /// <param name="needListenSimsValidation">if true the process will listen to SIMS error messages and add them to the error list</param>
        public BaseProcess(bool needListenSimsValidation)
        {
            // Every collection starts empty and non-null, so Fail() and Success() can always hand
            // them out without null checks, even when a subclass adds nothing.
            Warnings = new List<SyncMessage>();
            Errors = new List<Error>();
            Info = new List<string>();
            Debugs = new List<string>();
            SimsIds = new List<Record>();
            Successes = new List<string>();
            AddedSimsErrorMessages = new List<string>();

            if (needListenSimsValidation)
            {
                // The handler is attached to a static event, so this instance stays subscribed
                // until UnSubscribeEvent is called; without that call, errors from later processes
                // would also land in this instance's Errors list.
                Cache.ShowUserMessage += UserMessageHandler;
            }
        }

        /// <summary>
        /// Unsubscribes from SIMS user messages
        /// </summary>
        public void UnSubscribeEvent()
        {
            // Removing a handler that was never added does nothing, so this is harmless for
            // processes built with needListenSimsValidation set to false.
            Cache.ShowUserMessage -= UserMessageHandler;
        }

        /// <summary>
        /// Returns <see cref="SyncResult"/> which indicates the process has been failed after import processing completed
        /// </summary>
        /// <returns><see cref="SyncResult"/></returns>
        public SyncResult Fail()
        {
            // The result shares these lists rather than copying them, so anything added to this
            // process after Fail() still shows up in the returned result.
            return new SyncResult
            {
                IsSuccess = false,
                Warnings = Warnings,
                Errors = Errors,
                Info = Info,
                Debugs = Debugs,
                SimsIds = SimsIds,
                Successes = Successes
            };
        }

        /// <summary>
        /// Returns <see cref="SyncResult"/> which indicates the process has been successful after import processing completed
        /// </summary>
        /// <returns><see cref="SyncResult"/></returns>
        public SyncResult Success()
        {
            // IsSuccess is the only difference from Fail(); Errors may still hold SIMS messages
            // that the handler collected along the way.
            return new SyncResult
            {
                IsSuccess = true,
                Warnings = Warnings,
                Errors = Errors,
                Info = Info,
                Debugs = Debugs,
                SimsIds = SimsIds,
                Successes = Successes
            };
        }

        /// <summary>
        /// Handles SIMS user message by listening for SIMS error messages and adding them to the A+ error list
        /// </summary>
        /// <param name="sender">message sender</param>
        /// <param name="args">error message to be added</param>
        protected void UserMessageHandler(object sender, UserMessageEventArgs args)
        {
            // Only interested in error messages
            if (args.MessageType != UserMessageEventEnum.err)
            {
                // Warnings and informational messages from SIMS are dropped here and never reach
                // Warnings.
                return;
            }

            // Only the first line of the SIMS message is kept
            var errorMessages = args.Message.Split('\n');
            // Split always returns at least one element, so index 0 is safe; a message like
            // "Invalid date\nDetails..." is stored as "Invalid date".
            var errorMessage = errorMessages[0];

            // SIMS sends out the same error message a couple of times. So we need to filter this 
            if (!AddedSimsErrorMessages.Contains(errorMessage) && errorMessage.IsNotNullOrWhiteSpace())
            {
                // The whitespace check keeps blank first lines out, and the comparison is
                // case-sensitive, so messages that differ only in case are both kept.
                Errors.Add(new Error(errorMessage, AnalyticCategories.None, AnalyticTypes.SimsError));
                AddedSimsErrorMessages.Add(errorMessage);
            }
        }
    }
}
