/*
 * Menu button contract; its callback receives a bool on each press.
 */
using System;

namespace CompanionApp
{
    public interface IHamburgerButtonView : IView
    {
        void RegisterOnButtonPress(Action<bool> onButtonPress);
    }
}
