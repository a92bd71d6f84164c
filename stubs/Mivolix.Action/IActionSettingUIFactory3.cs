// Stand-in for the host program's interface of the factory that it calls.
using System;

namespace Mivolix.Action
{
    public interface IActionSettingUIFactory3
    {
        IActionSettingUI3 Create(Guid typeId);
    }
}
