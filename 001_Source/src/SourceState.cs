/*
 * Reads snapshots from two named shared-memory blocks, each guarded by a named mutex. Each reader
 * tries the mutex without waiting, counts an abandoned mutex as acquired, and opens the mapping
 * read-only. It releases the mutex in finally only if it was taken. Either reader returns null or
 * 0 when the mutex or mapping is absent, the mutex is busy, or the header fails its checks.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class SourceState
{
    /// <summary>
    /// These values are copied from the little block at byte offsets 8, 12, 20, 24 and 32.
    /// </summary>
    public int Producer,Target,Width,Height,Generation;
    public bool Ready;
    public static SourceState Read(string mapping="FH6_LIGHT_HOOK_V1",string mutexName="FH6_LIGHT_HOOK_V1_mutex")
    {
        try
        {
            using(Mutex mutex=Mutex.OpenExisting(mutexName))
            {
                bool owned=false;
                // WaitOne(0) returns at once, and an AbandonedMutexException still hands ownership
                // to this thread, so the read proceeds.
                try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
                if(!owned)return null;
                using(MemoryMappedFile shared=MemoryMappedFile.OpenExisting(mapping,MemoryMappedFileRights.Read))
                using(var view=shared.CreateViewAccessor(0,48,MemoryMappedFileAccess.Read))
                {
                    // A magic value at offset 0 and version 1 at offset 4 must both match, or no
                    // state is returned.
                    if(view.ReadUInt32(0)!=0x31483646u||view.ReadUInt32(4)!=1u)return null;
                    return new SourceState{Producer=view.ReadInt32(8),Target=view.ReadInt32(12),Width=view.ReadInt32(20),Height=view.ReadInt32(24),Generation=view.ReadInt32(32),Ready=view.ReadInt32(36)==1};
                }}finally{if(owned)mutex.ReleaseMutex();}
            }
        }
        catch(WaitHandleCannotBeOpenedException){return null;}
        catch(System.IO.FileNotFoundException){return null;}
    }
}

internal static class CaptureVideoState
{
    private const uint Ready=0x31534349u;
    /// <summary>
    /// Returns milliseconds since boot and is compared with the timestamp the producer stores at
    /// offset 32.
    /// </summary>
    [DllImport("kernel32.dll")]private static extern ulong GetTickCount64();
    public static int ReadMode(int process,string mapping="INK_CAPTURE_STATUS_V1",string mutexName="INK_CAPTURE_STATUS_V1_mutex")
    {
        try
        {
            using(Mutex mutex=Mutex.OpenExisting(mutexName))
            {
                bool owned=false;
                try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
                if(!owned)return 0;
                using(MemoryMappedFile shared=MemoryMappedFile.OpenExisting(mapping,MemoryMappedFileRights.Read))
                using(var view=shared.CreateViewAccessor(0,40,MemoryMappedFileAccess.Read))
                {
                    ulong now=GetTickCount64();
                    ulong updated=view.ReadUInt64(32);
                    int state=view.ReadInt32(12);
                    // The state is returned only for a matching magic value, version 1 and process
                    // id, with a state of 1 or 2 and an update no more than 2500 ms old. The
                    // now>=updated test prevents unsigned wraparound: for example, updated=10000
                    // and now=12600 give 2600, which is too old, so the result is 0.
                    return view.ReadUInt32(0)==Ready&&view.ReadInt32(4)==1&&view.ReadInt32(8)==process&&now>=updated&&now-updated<=2500&&(state==1||state==2)?state:0;
                }}finally{if(owned)mutex.ReleaseMutex();}
            }
        }
        catch(WaitHandleCannotBeOpenedException){return 0;}
        catch(System.IO.FileNotFoundException){return 0;}
    }
}
