using System;
using InControl;

namespace Boosters;

// What another mod tells the booster page: which pads belong to other players, so they don't steer it.
public static class Page
{
    public static Func<InputDevice, bool> OthersPad;
}
