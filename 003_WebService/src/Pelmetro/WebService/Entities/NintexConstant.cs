/*
 * Groups a constant's text, scope, permission mode and principals into one XML-serializable
 * struct, used by GetNintexConstants and AddNintexConstant.
 */
using System.Xml.Serialization;
using System;
namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents a Nintex constant
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct NintexConstant
    {
        public string Title;
        public string Description;
        public WorkflowConstantScope Scope;
        /// <summary>
        /// Value is a string for every NintexWorkflowConstantType, Number and Date included.
        /// </summary>
        public string Value;
        public NintexWorkflowPermissionType PermissionType;
        public int Id;
        public bool IsSensitive;
        public NintexWorkflowConstantType Type;
        public PrincipalInformation[] UsageSecurity;
    }
}
