using System;
using Microsoft.SharePoint;
using System.Xml.Serialization;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents the type of a Nintex constant
    /// </summary>
    public enum NintexWorkflowConstantType
    {
        /// <summary>
        /// The members after Number take 1 to 4 in order. Inserting one in the middle shifts the
        /// numbers of those that follow.
        /// </summary>
        Number = 0,
        String,
        Date,
        Credential,
        SecureString
    }
}
