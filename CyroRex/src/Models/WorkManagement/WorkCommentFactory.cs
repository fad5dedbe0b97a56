/*
 * A singleton, built in the static constructor, that maps a lookup's CommentDataType to the
 * matching WorkComment subclass by comparing the type in upper case. An unknown type throws
 * NotImplementedException. The text comment type is keyed by COMMENTSTRING, not TEXT.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public sealed class WorkCommentFactory
    {
        public const string ADDRESS = "ADDRESS";
        public const string TEXT = "COMMENTSTRING";
        public const string DATE = "DATE";
        public const string DOUBLE = "DOUBLE";
        public const string INTEGER = "INTEGER";
        public const string STRING = "STRING";
        public const string SIGNATURE = "SIGNATURE";

        private static readonly WorkCommentFactory instance;

        /// <summary>
        /// The static constructor runs once, before first use, so Instance always returns the same
        /// object.
        /// </summary>
        static WorkCommentFactory() { instance = new WorkCommentFactory(); }
        private WorkCommentFactory() { }
        public static WorkCommentFactory Instance { get { return instance; } }

        internal WorkComment CreateWorkComment(WorkOrderCommentLookup workOrderCommentLookup)
        {
            // Example: a data type of Date upper-cases to DATE and yields a WorkCommentDateTime; a
            // null CommentDataType makes ToUpper throw before the switch runs.
            switch (workOrderCommentLookup.CommentDataType.ToUpper())
            {
                case ADDRESS:
                    return new WorkCommentAddress(workOrderCommentLookup);
                case INTEGER:
                    return new WorkCommentInteger(workOrderCommentLookup);
                case DATE:
                    return new WorkCommentDateTime(workOrderCommentLookup);
                case DOUBLE:
                    return new WorkCommentDouble(workOrderCommentLookup);
                case STRING:
                    return new WorkCommentString(workOrderCommentLookup);
                case TEXT:
                    return new WorkCommentText(workOrderCommentLookup);
                case SIGNATURE:
                    return new WorkCommentSignature(workOrderCommentLookup);
                default:
                    // The message shows the data type as it was given, not upper-cased.
                    throw new NotImplementedException("Unknown comment datatype " + workOrderCommentLookup.CommentDataType);
            }
        }
    }
}
