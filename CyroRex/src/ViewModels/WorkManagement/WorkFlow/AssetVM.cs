/*
 * Selection entry with no members of its own; it forwards id, display text and delete flag to its
 * base.
 */
using System;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
  public  class AssetVM:SelectionBaseVM
    {
        public AssetVM(Guid globalId, string displayValue, bool canDelete) : base(globalId, displayValue, canDelete)
        {
        
        }

    }
}
