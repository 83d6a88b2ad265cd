/*
 * Hides the keyboard on the main thread, and queues calls made from other threads through the Jobs
 * instance given to SetJobs.
 */
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Execution;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class KeyboardHelper
{
   public static void SetJobs(Jobs jobs)
   {
      m_jobs = jobs;
   }

   public static void Hide()
   {
      if (MainThread.IsMainThread)
      {
         HideInternal();
         return;
      }
      // Until SetJobs has run, m_jobs is null, so a call from another thread schedules nothing at
      // all.
      m_jobs?.Add("KeyboardHelper.Hide", MainThread.InvokeOnMainThreadAsync(HideInternal));
   }

   private static void HideInternal()
   {
   }

   private static Jobs m_jobs;
}
