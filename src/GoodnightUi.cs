/*
 * Plain data holder for a partner picker's state: status text, action flags, role, current
 * selection and the listed player rows.
 */
using UnityEngine;

namespace MelveLin
{
internal sealed class GoodnightPartnerRow
    {
        internal uint Id; internal string Name;
    }

    internal sealed class GoodnightUi
    {
        internal string Status;
        internal bool CanInvite, CanAnswer, CanCancel;
        internal int Role;
        internal uint SelectedPartner;
        internal string SelectedName;
        internal GoodnightPartnerRow[] Players = new GoodnightPartnerRow[0];
    }
}
