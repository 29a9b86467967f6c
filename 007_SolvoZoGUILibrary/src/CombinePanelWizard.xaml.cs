/*
 * Defines a four-member States enum and the handler signature for events carrying
 * WizardReturnEventArgs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SolvoZo.GUILibrary
{
    public enum States { Tick, Cross, Block, Clear}
    public delegate void WizardReturnEventHandler(object sender, WizardReturnEventArgs e);
}
