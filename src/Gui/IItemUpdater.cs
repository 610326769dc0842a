/*
 * Declares a contract with a single parameterless, void Update method.
 */
using System.Windows.Forms;

namespace XDM.Gui
{
    public interface IItemUpdater
    {
        void Update();
    }
}
