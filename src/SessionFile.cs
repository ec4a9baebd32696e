using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
internal static class SessionFile {
    // Windows can deny writes while the source session is read, searched or previewed.
    static readonly int[] delays=new[]{20,40,80,120,160,200};
    /// <summary>
    /// Only the low 16 bits of HResult are compared. Codes outside this set are rethrown at once.
    /// </summary>
    static bool TemporaryFailure(IOException error){int hr=error.HResult&0xffff;return hr==2||hr==32||hr==33||hr==80||hr==183||hr==1175||hr==1176||hr==1177;}
    // Readers intentionally do not request delete permission. Thus background previews can never hold a session and
    // make interactive saves/recovery fail.
    public static string Read(string path){
        // There are at most seven tries with 620 ms of total sleep, so a persistent lock still
        // surfaces as an exception.
        for(int attempt=0;;attempt++){
            try{using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var r=new StreamReader(f,Encoding.UTF8,true))return r.ReadToEnd();}
            catch(IOException e){if(attempt>=delays.Length||!TemporaryFailure(e))throw;Thread.Sleep(delays[attempt]);}
        }
    }
    // Store UTF-8 without a BOM and atomically replace a complete file only after it has been flushed. Saving the
    // same building from two Desk instances is serialized instead of racing on one predictable temporary file.
    public static void Write(string path,string content){
        path=Path.GetFullPath(path);
        string dir=Path.GetDirectoryName(path);
        Directory.CreateDirectory(dir);
        // The SHA-256 of the upper-cased full path gives a hex mutex name. Paths that differ only
        // in case share one lock.
        string name;using(var sha=SHA256.Create())name=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-","");
        using(var gate=new Mutex(false,@"Local\CitadelDesk.Session."+name)){
            bool owned=false;string tmp=null;
            try{
                try{owned=gate.WaitOne(1500);}
                catch(AbandonedMutexException){owned=true;}
                if(!owned)throw new IOException("Another Citadel Desk instance is saving the session. Try again shortly.");
                // A unique temp name per write means concurrent writers never open the same
                // temporary file.
                tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                    var bytes=new UTF8Encoding(false).GetBytes(content);f.Write(bytes,0,bytes.Length);f.Flush(true);
                }
                for(int attempt=0;;attempt++){
                    // File.Replace needs an existing target, so a first save moves the file
                    // instead.
                    try{if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);break;}
                    catch(IOException e){if(attempt>=delays.Length||!TemporaryFailure(e))throw;Thread.Sleep(delays[attempt]);}
                }
            }finally{
                // Cleanup errors are swallowed so that the original exception propagates. After a
                // successful replace, no temp file remains.
                try{if(tmp!=null&&File.Exists(tmp))File.Delete(tmp);}catch(IOException){}catch(UnauthorizedAccessException){}
                // Release only when owned, because ReleaseMutex throws for a mutex this thread
                // does not own.
                if(owned)gate.ReleaseMutex();
            }
        }
    }
}
