/*
 * Reads and sets a UIElement's protected cursor through reflection and supplies one shared hand
 * cursor, which is created on first use and recognised later by reference.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using System;
using System.Reflection;

namespace GalteVan.Communicator.Platforms.Windows.Extensions
{
    public static class UIElementExtensions
    {
        #region Private data

        private static InputCursor m_handCursor = null;

        #endregion Private data

        #region Public static methods

        public static InputCursor GetCursor(this UIElement uiElement)
        {
            // ProtectedCursor is not public on UIElement, so it is reached through InvokeMember
            // with the NonPublic flag.
            return typeof(UIElement).InvokeMember("ProtectedCursor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, uiElement, new object[0]) as InputCursor;
        }

        public static void SetCursor(this UIElement uiElement, InputCursor cursor)
        {
            typeof(UIElement).InvokeMember("ProtectedCursor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, uiElement, [cursor]);
        }

		public static void SetHandCursor(this UIElement uiElement)
		{
			if (m_handCursor == null)
			{
				// Created once and reused by every element, which lets IsHandCursor identify it by
				// reference.
				m_handCursor = InputCursor.CreateFromCoreCursor(new global::Windows.UI.Core.CoreCursor(global::Windows.UI.Core.CoreCursorType.Hand, 1));
			}
			SetCursor(uiElement, m_handCursor);
		}

		public static Boolean IsHandCursor(this InputCursor cursor)
		{
			// Reference equality means only the cached instance counts as a hand cursor; before
			// any SetHandCursor call, and for a null cursor, the result is false.
			return ((cursor != null) && (cursor == m_handCursor));
		}

		#endregion Public static methods
	}
}
