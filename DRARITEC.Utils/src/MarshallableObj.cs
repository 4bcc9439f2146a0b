using System;

namespace DRARITEC
{
   /// <summary>
   /// Allows objects to be marshalled across application domains.
   /// Also cleans up the object when it's cleaned up by .net (in a different thread than the object was created in... therefore all objects should be thread-safe)
   /// Destructor object and Destroy method are both available. Make sure you do not use Destructor, which has weird properties.
   /// If you have an object that you want to unload, override the Destroy method, but make sure to call the base function at the end.
   /// </summary>
   public class MarshallableObj : MarshalByRefObject, IDisposable
   {
      /// <summary>
      /// The finalizer runs on the GC's thread. It calls Destroy(false), so managed members may
      /// already be gone.
      /// </summary>
      ~MarshallableObj()
      {
         if (!disposed)
            Destroy(false);
         disposed = true;
      }
      bool disposed = false;
      /// <summary>
      /// The first call destroys the object and stops finalization. Later calls do nothing.
      /// </summary>
      public void Dispose()
      {
         if (!disposed)
         {
            Destroy(true);
            GC.SuppressFinalize(this);
         }
         disposed = true;
      }
      /// <summary>
      /// Make sure you call the base when you use this function.
      /// </summary>
      protected virtual void Destroy(bool disposing)
      {
         // Logs from the finalizer thread as well, because Destroy(false) also reaches here.
         Log.Debug("Destroying object {0}", GetType().Name);
      }
   }
}
