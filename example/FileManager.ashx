<%@ WebHandler Language="C#" Class="FileManager" %>
// Does the CMS file manager's part: ?dir=<folder> lists a folder, ?file=<file> shows a file's
// properties and summary, &key=..&value=.. saves a summary entry, and &do=createfile, createfolder,
// copy, move or delete calls that change on the folder or file.
using System.Web;
using System.Web.Hosting;
using EPiServer.Web.Hosting;

public class FileManager : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var query = context.Request.QueryString;
        var output = context.Response.Output;
        var provider = HostingEnvironment.VirtualPathProvider;
        context.Response.ContentType = "text/plain";
        if (query["dir"] != null)
        {
            var dir = provider.GetDirectory(query["dir"]);
            if (dir == null)
            {
                output.WriteLine("missing folder " + query["dir"]);
                return;
            }
            var unified = dir as UnifiedDirectory;
            switch (query["do"])
            {
                case "createfile": unified.CreateFile("new.txt"); break;
                case "createfolder": unified.CreateSubdirectory("new"); break;
                case "copy": unified.CopyTo(dir.VirtualPath + "copy/"); break;
                case "move": unified.MoveTo(dir.VirtualPath + "moved/"); break;
                case "delete": unified.Delete(); break;
            }
            foreach (VirtualFileBase item in dir.Directories) output.WriteLine("directory " + item.VirtualPath);
            foreach (VirtualFileBase item in dir.Files) output.WriteLine("file " + item.VirtualPath);
            foreach (VirtualFileBase item in dir.Children) output.WriteLine("child " + item.VirtualPath);
            if (unified != null) output.WriteLine("parent " + (unified.Parent == null ? "none" : unified.Parent.VirtualPath));
            return;
        }
        var file = provider.GetFile(query["file"]) as UnifiedFile;
        if (file == null)
        {
            output.WriteLine("missing file " + query["file"]);
            return;
        }
        switch (query["do"])
        {
            case "copy": file.CopyTo(file.VirtualPath + ".copy"); break;
            case "move": file.MoveTo(file.VirtualPath + ".moved"); break;
            case "delete": file.Delete(); break;
        }
        if (query["key"] != null)
        {
            file.Summary.Dictionary[query["key"]] = query["value"];
            file.Summary.SaveChanges();
        }
        output.WriteLine("length " + file.Length);
        output.WriteLine("changed " + file.Changed.ToString("s"));
        output.WriteLine("created " + file.Created.ToString("s"));
        output.WriteLine("extension " + file.Extension);
        output.WriteLine("parent " + file.Parent.VirtualPath);
        foreach (System.Collections.DictionaryEntry entry in file.Summary.Dictionary)
            output.WriteLine("summary " + entry.Key + " = " + entry.Value);
    }
}
