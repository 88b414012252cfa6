/*
 * Carries an XmlQueryButtonState and an untyped parameter as event data. Both are fixed when the
 * object is built and can then only be read.
 */
namespace QuataLin.UI.ViewModel
{

using System;
using Global;
using Cinch;
using MEFedMVVM.ViewModelLocator;

/// <summary>
/// EventArgs for a ViewModelBase derived class
/// </summary>
public class ButtonStateChangedEventArgs : EventArgs
    {
        private XmlQueryButtonState goToButtonState;
        private object param;

        /// <summary>
        /// Both values go through private setters, so nothing outside the class can change
        /// GoToButtonState or Param after construction. Param takes any object, null included.
        /// </summary>
        public ButtonStateChangedEventArgs(XmlQueryButtonState goToButtonState, object param)
        {
            this.SetGoToButtonState(goToButtonState);
            this.SetParam(param);
        }

        ///<summary>
        ///Current XmlQueryButtonState 
        ///</summary>
        public XmlQueryButtonState GoToButtonState 
        { 
            get{ return this.goToButtonState; } 
        }
        private void SetGoToButtonState (XmlQueryButtonState value)
        { 
            this.goToButtonState = value; 
        }
        
        ///<summary>
        ///object
        ///</summary>
        public object Param 
        { 
            get{ return this.param; } 
        }
        private void SetParam (object value)
        { 
            this.param = value; 
        }
    }
}
