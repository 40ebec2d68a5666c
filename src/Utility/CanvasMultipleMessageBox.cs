/*
 * Fronts two message boxes under one canvas controller: InitializeUI finds the MessageBox_B and
 * MessageBox_C children and gets or adds their components, and the public methods pass content on
 * to them or close both at once.
 */
using UnityEngine;
using Utility.Extensions;
using Utility.Other;
using System.Collections.Generic;
using System;

namespace Utility
{
    public class CanvasMultipleMessageBox : global::BaseUIController
    {

        /// <summary>
        /// Null until InitializeUI assigns it, so the forwarding methods rely on that having run
        /// first.
        /// </summary>
        MessageBoxB messageBoxB;
        MessageBoxC messageBoxC;

        public void MessageBoxB(Sprite background, List<MessageBoxB_Info> data, Action cb = null)
        {
            messageBoxB.SetMessageInformation(background, data, cb);
        }

        public void MessageBoxC(List<MessageBoxC_Info> data)
        {
            messageBoxC.SetMessageInformation(data);
        }
        //《關閉訊息框》
        public void Close()
        {
            // Closes both boxes whichever one is showing; closing B also fires and clears its
            // pending close callback.
            messageBoxB.Close();
            messageBoxC.Close();
        }

        #region Initialize

        protected override void InitializeUI()
        {
            base.InitializeUI();
            messageBoxB = Utilities.Select(RootTransformCache, transform, "MessageBox_B").GetOrAddComponent<MessageBoxB>();
            messageBoxC = Utilities.Select(RootTransformCache, transform, "MessageBox_C").GetOrAddComponent<MessageBoxC>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
        }

        #endregion
    }
}
