/*
 * MachineInfo holds the criteria objects that Manager.ApplyOfflineRequest fills. UserInfo holds
 * the contact fields that Manager validates, logs and passes to the builder.
 */
using System.Collections.Generic;

namespace Torrelia.License.Models
{

    internal class MachineInfo
    {
        internal IEnumerable<Interfaces.IMachineCriteria> MachineCriteria { get; set; }
    }
    public class UserInfo
    {
        public string Id { get; set; }
        public string Company { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

}
