using System;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
	/// <summary>
	/// StoreUserGroup contains the definition of a groups of Users for a store
	/// </summary>
    [Serializable]
    public class StoreUserGroup : IStoreUserGroupVariableHelper{

        public string Name { get; set; }

        /// <summary>
        /// All of a group's emails are held in one string, which becomes the group's Emails
        /// variable.
        /// </summary>
        public string Emails { get; set; }
        
    }
}
