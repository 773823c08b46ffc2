using System.Windows.Forms;
using Jigfdt.Fdt100;
using DTMHelp;

namespace DPPALinkDTM
{
    /// <summary>
    /// This enumeration holds the operating states of the network interface DTM.
    /// </summary>
    public enum CommState
    {
        /// <summary>
        /// Zero is the default for an unassigned CommState; later members count up by one.
        /// </summary>
        up = 0,
        new_created,
        existing_created,
        new_enabled,
        running,
        configured,
        communication_set,
        going_online,
        going_offline,
        online,
        destroyed,
        zombie
    }
}
