/*
 * Builds a patched copy of the game in a side folder and runs it from there. Main checks the
 * embedded script resource, finds the game folder, patches bytes of the original Humanity.exe and
 * checks every result against a fixed SHA-256. It then writes the outputs into a
 * Humanity_CN_Runtime_Patched subfolder, copies the data files and plugins, and runs the copy
 * while holding a lock file. The original game folder is only read from and gets a log, except
 * that the runtime subfolder is created inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class HumanityLauncherPatched {
    private const string ScriptHash = "837b4f6af08459761699f98cfd56b804dbd7e8122d66fca135aad53b378a92cc";
    private const string BaseExeHash = "05465f7fdf3c7f31da23f7310b1e0a3c87fe504478f60babd32d0d71d00c9082";
    private const string PatchedExeHash = "1876566081333f247dc44225695c0792ce2b0b3e9d5dbda847bea9ddd9afc885";

    /// <summary>
    /// Produces lowercase hex with the dashes removed, which is the same form as the three hash
    /// constants, so plain string equality can compare them.
    /// </summary>
    static string Hash(byte[] b) { using (SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Throws if the resource is absent or its SHA-256 differs from the expected hash, so callers
    /// only ever get verified bytes.
    /// </summary>
    static byte[] Resource(string name, string hash) {
        using (Stream st=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream ms=new MemoryStream()) {
            if (st==null) throw new InvalidDataException("启动器资源缺失："+name);
            st.CopyTo(ms); byte[] data=ms.ToArray(); if (Hash(data)!=hash) throw new InvalidDataException("资源校验失败："+name); return data;
        }
    }
    static byte[] BuildPatchedGame(string originalPath) {
        byte[] d=File.ReadAllBytes(originalPath);
        if (Hash(d)!=BaseExeHash) throw new InvalidDataException("原版 Humanity.exe 校验不匹配。本补丁仅适用于 Humanity v1.10 对应原版文件。") ;
        // Offset 1007848 plus 256 is 1008104, and the last index written below is 353160, so these
        // length checks keep every write in bounds.
        if (d.Length<1008104 || d.Length<353161) throw new InvalidDataException("Humanity.exe 文件长度异常。");
        // The whole 256-byte range is cleared first. Only entries 129 through 254 are then set to
        // 1, so 0 and 128 in the range stay 0, and so does 255.
        for (int i=0;i<256;i++) d[1007848+i]=0; for (int i=129;i<=254;i++) d[1007848+i]=1;
        // The four bytes must match before the last one is changed from 0x80 to 0x86. A file that
        // passed the hash but has other bytes here is rejected.
        if (d[353157]!=0xc6 || d[353158]!=0x46 || d[353159]!=0x67 || d[353160]!=0x80) throw new InvalidDataException("字体补丁位置校验失败。"); d[353160]=0x86;
        if (Hash(d)!=PatchedExeHash) throw new InvalidDataException("生成的补丁程序校验失败。");
        return d;
    }
    /// <summary>
    /// Recurses through subfolders and overwrites existing files at the target, but it never
    /// deletes extra files already present at the target.
    /// </summary>
    static void CopyTree(string src,string dst){ Directory.CreateDirectory(dst); foreach(var f in Directory.GetFiles(src)) File.Copy(f,Path.Combine(dst,Path.GetFileName(f)),true); foreach(var d in Directory.GetDirectories(src)) CopyTree(d,Path.Combine(dst,Path.GetFileName(d))); }
    static bool Flag(string[] a,string f){ foreach(var s in a) if(string.Equals(s,f,StringComparison.OrdinalIgnoreCase)) return true; return false; }
    /// <summary>
    /// Returns the token after the first matching key. A key that is the last argument gives null.
    /// </summary>
    static string ArgValue(string[] a,string key){ for(int i=0;i+1<a.Length;i++) if(string.Equals(a[i],key,StringComparison.OrdinalIgnoreCase)) return a[i+1]; return null; }
    static bool IsGameRoot(string p){ return Directory.Exists(p) && File.Exists(Path.Combine(p,"Humanity.exe")) && File.Exists(Path.Combine(p,"arc.dat")); }

    [STAThread] static int Main(string[] args) {
        // Any of the three flags sets hidden, which suppresses both the folder dialog and the
        // error message box.
        string gameDir=ArgValue(args,"--game-dir"); string exeDir=AppDomain.CurrentDomain.BaseDirectory; string log=Path.Combine(exeDir,"Humanity_CN_patched_launcher.log"); bool hidden=Flag(args,"--prepare-only")||Flag(args,"--self-test")||Flag(args,"--no-ui");
        try {
            byte[] script=Resource("Humanity.script.dat",ScriptHash);
            // Runs before any game folder is resolved, so a self-test only proves that the
            // embedded script matches its hash.
            if(Flag(args,"--self-test")){ File.WriteAllText(Path.Combine(exeDir,"Humanity_CN_self_test.log"),"Embedded GBK script SHA256 OK.",new UTF8Encoding(false)); return 0; }
            if(string.IsNullOrEmpty(gameDir)) gameDir=exeDir;
            // Exits with code 2 if the user cancels.
            if(!IsGameRoot(gameDir) && !hidden){ using(var fb=new FolderBrowserDialog()){ fb.Description="请选择原版 Humanity 游戏目录（其中应有 Humanity.exe 和 arc.dat）。"; fb.ShowNewFolderButton=false; if(fb.ShowDialog()!=DialogResult.OK) return 2; gameDir=fb.SelectedPath; } }
            if(!IsGameRoot(gameDir)) throw new DirectoryNotFoundException("所选目录中未找到原版 Humanity.exe 和 arc.dat。");
            // Once the folder is validated, the log moves from the launcher's folder to the game
            // folder.
            string runtime=Path.Combine(gameDir,"Humanity_CN_Runtime_Patched"); log=Path.Combine(gameDir,"Humanity_CN_patched_launcher.log");
            byte[] patchedExe=BuildPatchedGame(Path.Combine(gameDir,"Humanity.exe"));
            // FileShare.None makes a second launcher that opens the same lock fail with an
            // IOException, which the catch turns into exit code 1. The lock stays held until the
            // game exits.
            Directory.CreateDirectory(runtime); using(var lockHandle=new FileStream(Path.Combine(runtime,"launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                File.WriteAllBytes(Path.Combine(runtime,"Humanity.exe"),patchedExe); File.WriteAllBytes(Path.Combine(runtime,"script.dat"),script);
                // The files are read back from disk so that a write which failed silently or was
                // truncated is caught before launch.
                if(Hash(File.ReadAllBytes(Path.Combine(runtime,"Humanity.exe")))!=PatchedExeHash || Hash(File.ReadAllBytes(Path.Combine(runtime,"script.dat")))!=ScriptHash) throw new InvalidDataException("运行目录文件校验失败。");
                foreach(string f in new[]{"arc.dat","Information.txt"}){ string src=Path.Combine(gameDir,f); if(File.Exists(src)) File.Copy(src,Path.Combine(runtime,f),true); }
                string plugin=Path.Combine(gameDir,"plugin"); if(Directory.Exists(plugin)) CopyTree(plugin,Path.Combine(runtime,"plugin"));
                // An existing save folder and its contents are kept.
                Directory.CreateDirectory(Path.Combine(runtime,"save"));
                File.WriteAllText(log,"Prepared Humanity v1.10@ic GBK patch runtime."+Environment.NewLine+"Runtime: "+runtime+Environment.NewLine+"Patched exe SHA256: "+PatchedExeHash+Environment.NewLine+"Script SHA256: "+ScriptHash,new UTF8Encoding(false));
                if(Flag(args,"--prepare-only")) return 0;
                ProcessStartInfo info=new ProcessStartInfo(Path.Combine(runtime,"Humanity.exe")); info.WorkingDirectory=runtime; info.UseShellExecute=false;
                // The launcher's exit code passes through the game's own exit code.
                using(Process p=Process.Start(info)){ if(p==null) throw new InvalidOperationException("无法启动补丁版 Humanity.exe。"); File.AppendAllText(log,Environment.NewLine+"Started PID="+p.Id,new UTF8Encoding(false)); p.WaitForExit(); File.AppendAllText(log,Environment.NewLine+"Game exit code: "+p.ExitCode,new UTF8Encoding(false)); return p.ExitCode; }
            }
        } catch(Exception ex){ try{File.WriteAllText(log,ex.ToString(),new UTF8Encoding(false));}catch{} if(!hidden) try{MessageBox.Show(ex.Message,"Humanity 汉化启动器");}catch{} return 1; }
    }
}
