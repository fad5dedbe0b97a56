/*
 * Chooses the Xamarin.Forms view template for a WorkComment based on its TypeOfComment, so each
 * kind of comment can be shown with its own layout. The seven template properties must be assigned
 * before the selector is used, and a kind whose template was never set gets null.
 */
using System;
using CyroRex.Models.WorkManagement;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class WorkCommentDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate WorkCommentAddressDataTemplate { get; set; }
        public DataTemplate WorkCommentDateTimeDataTemplate { get; set; }
        public DataTemplate WorkCommentDoubleDataTemplate { get; set; }
        public DataTemplate WorkCommentIntegerDataTemplate { get; set; }
        public DataTemplate WorkCommentStringDataTemplate { get; set; }
        public DataTemplate WorkCommentTextDataTemplate { get; set; }
        public DataTemplate WorkCommentSignatureDataTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The as-cast yields null for a null item or for any object that is not a WorkComment,
            // so such items return null instead of throwing.
            WorkComment workComment = item as WorkComment;
            if(workComment == null)
            {
                return null;
            }

            switch(workComment.TypeOfComment)
            {
                case WorkComment.DataType.Address:
                    return WorkCommentAddressDataTemplate;

                // The Date kind maps to the DateTime template, so template names do not mirror the
                // enum names one to one.
                case WorkComment.DataType.Date:
                    return WorkCommentDateTimeDataTemplate;

                case WorkComment.DataType.Double:
                    return WorkCommentDoubleDataTemplate;

                case WorkComment.DataType.Integer:
                    return WorkCommentIntegerDataTemplate;

                case WorkComment.DataType.String:
                    return WorkCommentStringDataTemplate;

                case WorkComment.DataType.Text:
                    return WorkCommentTextDataTemplate;

                case WorkComment.DataType.Signature:
                    return WorkCommentSignatureDataTemplate;

                // Any DataType value without a case here returns null, so a new enum member also
                // needs a new case and template.
                default:
                    return null;
            }
        }
    }
}
