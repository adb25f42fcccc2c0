/*
 * Declares AddBackupPlanOVN, which has only an empty constructor and holds no state.
 */
using System.Windows.Forms;

namespace Selrinor {
    class AddBackupPlanOVN {
        public AddBackupPlanOVN() {
        }
    }
}
