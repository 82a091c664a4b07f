// 替身：KCsplit 是厂家的控件库，这里拿不到。设计器用到的成员都是 SplitContainer 自己的，
// 所以这个类只从 SplitContainer 派生，不另加任何东西。
using System.Windows.Forms;

namespace KCsplit
{
    public class SplitContainerex : SplitContainer
    {
    }
}
