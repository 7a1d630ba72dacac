/*
 * Tests a launcher assembly both by running it as a separate process and by calling its private
 * static methods through reflection. Call finds a method by name and rethrows the inner exception,
 * so Assert.Throws sees the launcher's own exception type. TempDir records each fresh directory,
 * and Dispose deletes them all after every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

public class LauncherTests : IDisposable {
    /// <summary>
    /// Launcher built into the test output directory; the self-test case copies it into an empty
    /// directory instead of running it in place.
    /// </summary>
    static readonly string Exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"HumanityLauncherPatched.exe");

    // Calls the launcher's private static methods as they are.
    static object Call(string name,params object[] a){
        MethodInfo m=Type.GetType("HumanityLauncherPatched, HumanityLauncherPatched").GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static);
        // Rethrowing InnerException keeps the launcher's exception type, though its stack trace
        // restarts here.
        try { return m.Invoke(null,a); } catch(TargetInvocationException e){ throw e.InnerException; }
    }
    readonly List<string> dirs=new List<string>();
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each call gets its own directory.
    /// </summary>
    string TempDir(){ string d=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); dirs.Add(d); return d; }
    public void Dispose(){ foreach(var d in dirs) Directory.Delete(d,true); }

    [Fact] public void SelfTestWithoutScriptFailsAndLogsBesideLauncher(){
        string dir=TempDir(), exe=Path.Combine(dir,"HumanityLauncherPatched.exe"); File.Copy(Exe,exe);
        bool mono=Type.GetType("Mono.Runtime")!=null;
        // Under Mono, the copied exe becomes a quoted argument to mono.
        var info=new ProcessStartInfo(mono?"mono":exe,(mono?"\""+exe+"\" ":"")+"--self-test"){UseShellExecute=false};
        // Waits up to 60 seconds and expects exit code 1, because no script resource sits beside
        // the copy.
        using(Process p=Process.Start(info)){ Assert.True(p.WaitForExit(60000)); Assert.Equal(1,p.ExitCode); }
        Assert.Contains("启动器资源缺失：Humanity.script.dat",File.ReadAllText(Path.Combine(dir,"Humanity_CN_patched_launcher.log")));
        // The failure goes to the launcher log, and no self-test log is created.
        Assert.False(File.Exists(Path.Combine(dir,"Humanity_CN_self_test.log")));
    }

    [Fact] public void BuildPatchedGameRefusesOtherExe(){
        // A zero-filled file with the expected name must still fail the checksum.
        string f=Path.Combine(TempDir(),"Humanity.exe"); File.WriteAllBytes(f,new byte[1008104]);
        var e=Assert.Throws<InvalidDataException>(()=>Call("BuildPatchedGame",f));
        Assert.Contains("校验不匹配",e.Message);
    }

    [Fact] public void CopyTreeCopiesNestedOverwritesAndKeepsExtras(){
        string src=TempDir(), dst=TempDir();
        Directory.CreateDirectory(Path.Combine(src,"sub")); File.WriteAllText(Path.Combine(src,"sub","b.txt"),"b");
        File.WriteAllText(Path.Combine(src,"a.txt"),"new"); File.WriteAllText(Path.Combine(dst,"a.txt"),"old"); File.WriteAllText(Path.Combine(dst,"extra.txt"),"x");
        // CopyTree must overwrite existing files, create nested folders and keep files found only
        // in the destination.
        Call("CopyTree",src,dst);
        Assert.Equal("new",File.ReadAllText(Path.Combine(dst,"a.txt")));
        Assert.Equal("b",File.ReadAllText(Path.Combine(dst,"sub","b.txt")));
        Assert.True(File.Exists(Path.Combine(dst,"extra.txt")));
    }

    [Fact] public void ArgValueIgnoresCaseAndNeedsAValue(){
        Assert.Equal("D",Call("ArgValue",new[]{"--no-ui","--GAME-DIR","D"},"--game-dir"));
        // A trailing flag with no following value yields null.
        Assert.Null(Call("ArgValue",new[]{"--no-ui","--game-dir"},"--game-dir"));
    }

    [Fact] public void IsGameRootNeedsExeAndArc(){
        string d=TempDir(); File.WriteAllText(Path.Combine(d,"Humanity.exe"),"");
        // The exe alone is not enough; arc.dat must also exist.
        Assert.False((bool)Call("IsGameRoot",d));
        File.WriteAllText(Path.Combine(d,"arc.dat"),"");
        Assert.True((bool)Call("IsGameRoot",d));
    }
}
