/*
 * Publishes Revit models found under a folder tree to an Assemble site by writing one JSON batch
 * file per Revit year and running the matching Revit install on it. Execute validates the email,
 * then Publish sets up a log file, resolves the authority, gets auth cookies and groups the .rvt
 * files. Files are grouped by folder (one project each), then by Revit year, then by model name
 * and version. The resulting batches are shared across folders by year. Each batch file is handed
 * to Revit through environment variables and deleted once Revit exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Assemble.Api;
using Assemble.Api.Logging;
using Assemble.Api.Projects;
using Assemble.Api.Publishing;
using Assemble.Common.Extensions;
using Assemble.Revit.StructuredStorage;
using CommandLine;
using CommandLine.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Assemble.Publishing
{
  [Verb("publish", HelpText = "Publish models to Assemble")]
  public class PublishCommand : ICommand
  {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private const string ClientId = "batch-publisher";

    /// <summary>
    /// Read by the command line library to build usage help; the property values here only fill in
    /// the sample command lines.
    /// </summary>
    [Usage(ApplicationAlias = "assemble.exe")]
    public static IEnumerable<Example> Examples
    {
      get
      {
        yield return new Example("Publish a model", new PublishCommand {Path = "<models path>", Site = "<site>", EmailAddress = "<email>"});
        yield return new Example("Example", new PublishCommand {Path = @"C:\Revit\My Projects", Site = "https://mysite.portal.example", EmailAddress = "me@company.example"});
        yield return new Example("Publish 2D Sheets", new PublishCommand { Path = @"C:\Revit\My Projects", Site = "https://mysite.portal.example", EmailAddress = "me@company.example", PublishAllSheets = true, ApplyVisibilityOverrides = true });
        yield return new Example("Ignore Links", new PublishCommand { Path = @"C:\Revit\My Projects", Site = "https://mysite.portal.example", EmailAddress = "me@company.example", IgnoreLinks = true });
      }
    }

    [Value(0, MetaName = "<models path>", Required = true, HelpText = "Path to Revit models.")]
    public string Path { get; set; }

    [Option('u', "authority", Required = false, HelpText = "Authentication service url")]
    public string Authority { get; set; }

    [Option('s', "site", Required = true, HelpText = "Your Assemble site.")]
    public string Site { get; set; }

    [Option('e', "email", Required = true, HelpText = "Your Assemble site user name.")]
    public string EmailAddress { get; set; }

    [Option('a', "all-sheets", Required = false, Default = false, HelpText = "Publish 2D sheets")]
    public bool PublishAllSheets { get; set; }

    [Option('v', "apply-visibility-overrides", Required = false, Default = false, HelpText = "Apply Visibility Overrides")]
    public bool ApplyVisibilityOverrides { get; set; }

    [Option('h', "apply-include-hidden-properties", Required = false, Default = true, HelpText = "Apply Include Hidden Properties")]
    public bool ApplyIncludeHiddenProperties { get; set; }
    
    /// <summary>
    /// When set, links are not attached to their host, so each linked file is published as its own
    /// model.
    /// </summary>
    [Option('i', "ignore-links",Required = false, Default = false, HelpText = "Publish linked Revit models as separate models")]
    public bool IgnoreLinks { get; set; }

    [Option('c', "config", Required = false, HelpText = "Pass arguments in a JSON file.")]
    public string ConfigurationFile { get; set; }

    [Option('d', "debug", Required = false, Default = false, HelpText = "Do not delete the intermediate JSON input file.")]
    public bool Debug { get; set; }

    /// <summary>
    /// Each access rereads and deserializes the file; with no file, the regexes come from a default
    /// PublishConfiguration.
    /// </summary>
    private PublishConfiguration Configuration
    {
      get { return ConfigurationFile != null ? JsonConvert.DeserializeObject<PublishConfiguration>(File.ReadAllText(ConfigurationFile)) : new PublishConfiguration(); }
    }

    /// <summary>
    /// Catches every failure and logs it, preferring the inner exception's message, so no exception
    /// leaves this method.
    /// </summary>
    public void Execute()
    {
      try
      {
        Logger.Debug($"Site={Site} Email={EmailAddress} IgnoreLinks={IgnoreLinks} AllSheets={PublishAllSheets} " + $"ApplyVisibilityOverrides={ApplyVisibilityOverrides} ApplyIncludeHiddenProperties={ApplyIncludeHiddenProperties} RevitFiles='{Path}'");
        ValidateArguments();
        Publish();
      }
      catch (Exception e)
      {
        var message = (e.InnerException != null ? e.InnerException.Message : e.Message);
        Logger.Error("Failed to publish: " + message);
        Logger.Trace(e, "Failed to publish: " + message);
      }
    }

    private void ValidateArguments()
    {
      ValidateEmailArgument();
    }

    /// <summary>
    /// Rejects values that still carry a "mail=" or "mailto:" prefix, then relies on the
    /// MailAddress constructor's FormatException to reject bad formats.
    /// </summary>
    private void ValidateEmailArgument()
    {
      try
      {
        if (EmailAddress.ToLower().StartsWith("mail=") || EmailAddress.ToLower().StartsWith("mailto:"))
        {
          throw new ArgumentException("Invalid email argument. Did you mean '--email'?");
        }
        var address = new MailAddress(EmailAddress);
      }
      catch (FormatException)
      {
        throw new ArgumentException("Invalid email '" + EmailAddress + "'");
      }
    }

    /// <summary>
    /// Any folder whose name the project expression does not match, any file with an unknown Revit
    /// year, and any file the model expression does not match stops the whole run before a batch is
    /// written.
    /// </summary>
    public void Publish()
    {
      var directory = new DirectoryInfo(Path);
      var batches = new ConcurrentDictionary<int?, BatchInfo>();
      var cookies = new Dictionary<string, string>();
      var projectNameExpression = new Regex(Configuration.ProjectNameExpression, RegexOptions.IgnoreCase | RegexOptions.Compiled);
      var modelNameExpression = new Regex(Configuration.ModelNameExpression, RegexOptions.IgnoreCase | RegexOptions.Compiled);
      var logFile = ConfigureLogging(directory);
      // With no --authority given, the site is asked for it, blocking until the async lookup
      // completes.
      Authority = Authority ?? AssembleCredentials.GetAuthority(Site).ConfigureAwait(false).GetAwaiter().GetResult();
      Logger.Info("Publishing from: {0}", directory.FullName);
      Logger.Info("Logging to: {0}", logFile.FullName);
      Logger.Info("Site: {0}", Site);
      Logger.Info("Email: {0}", EmailAddress);
      Logger.Info("Authority: {0}", Authority);
      var siteInfo = new SiteInfo {Url = new Uri(Site), EmailAddress = EmailAddress, Authority = Authority, ClientId = ClientId};
      var pipeReceiver = new PipeTargetReceiver(null);
      var groups = GetAllFiles(directory, "*.rvt").GroupBy(f => f.Directory.FullName).ToList();
      if (!groups.Any()) throw new InvalidOperationException("No Revit models found");
      // Keys and values are passed through Encrypt before being stored on each batch.
      var authentiactionCookies = AssembleCredentials.GetAuthCookies(siteInfo.Url.ToString());
      if (authentiactionCookies != null && authentiactionCookies.Count > 0)
      {
        cookies = authentiactionCookies.ToDictionary(cookie => cookie.Key.Encrypt(), cookie => cookie.Value.Encrypt());
      }
      else
      {
        throw new InvalidOperationException("Unable to Authorize");
      }
      Logger.Trace("Authenticated to {0} as {1}", Site, EmailAddress);
      // Each group is one folder of .rvt files, and the folder name supplies the project name
      // through the "name" group.
      foreach (var g in groups)
      { 
        var d = new DirectoryInfo(g.Key);
        var pm = projectNameExpression.Match(d.Name);
        if (!pm.Success) throw new ArgumentOutOfRangeException("Unable to parse project name from directory: '" + d.Name + "'");
        var projectName = pm.GetResult("name");
        // ToList makes the parallel RevitFile construction finish before files are grouped by
        // year; a null year marks a file whose version could not be found.
        var revitGroups = g.AsParallel().Select(f => new RevitFile(f)).ToList().GroupBy(rf => rf.RevitYear);
        var invalid = revitGroups.SingleOrDefault(rg => !rg.Key.HasValue);
        if (invalid != null) throw new InvalidOperationException($"Unknown Revit versions for: {string.Join(", ", invalid.Select(f => f.File.Name))}");
        foreach (var revitYear in revitGroups)
        {
          // Builds model name to version list. Versions sort numerically only when every one
          // parses as a double, so "2","10" gives 2,10, but "2","10","b" sorts as strings to
          // "10","2","b".
          var bins = revitYear.Select(rf =>
              {
                var mm = modelNameExpression.Match(rf.File.Name);
                if (!mm.Success) throw new ArgumentOutOfRangeException("Unable to match file name: '" + rf.File.Name + "' to expression: '" + Configuration.ModelNameExpression + "'");
                var modelName = mm.GetResult("name");
                return new { Model = GetModelInfo(rf, modelNameExpression), Name = modelName, Version = mm.GetResult("version") };
              }).GroupBy(e => e.Name)
              .ToDictionary(mg => mg.Key, mg => mg.All(e => double.TryParse(e.Version, out _)) ? mg.OrderBy(e => double.Parse(e.Version)).ToList() : mg.OrderBy(e => e.Version).ToList());
          // Slot i takes the i-th version of every model, so one project is built per slot.
          // Example: A has 3 versions and B has 1, giving max 3 and projects {A1,B1}, {A2}, {A3}.
          var max = bins.Max(e => e.Value.Count);
          for (var i = 0; i < max; i++)
          {
            var project = new ProjectInfo { Name = projectName };
            // Models with the most links come first, so a host is added before the files it links.
            foreach (var batchFile in bins.Select(e => i < e.Value.Count ? e.Value[i] : null).Where(e => e != null).ToList().OrderByDescending(bf => bf.Model.LinkedModels?.Count ?? 0))
            {
              // A model already listed as a link of an added host is skipped. If A links B, only A
              // is added and B travels inside it.
              if (project.Models.Any(m => m.LinkedModels?.Any(lm => lm.Location.Equals(batchFile.Model.Location, StringComparison.InvariantCultureIgnoreCase)) == true)) continue;
              project.Models.Add(batchFile.Model);
            }
            if (project.Models.Count > 0)
            {
              // One batch per Revit year, shared by every folder, so projects from different
              // folders with the same year go to the same Revit run.
              var batch = batches.GetOrAdd(revitYear.Key, y => new BatchInfo(siteInfo, revitYear.Key));
              batch.PublishAllSheets = PublishAllSheets;
              batch.ApplyVisibilityOverrides = ApplyVisibilityOverrides;
              batch.Projects.Add(project);
              batch.Cookies = cookies;
            }
          }
        }
      }
      foreach (var batch in batches.OrderBy(b => b.Key))
      {
        Logger.Trace("Batch:\r\n{0}", JsonConvert.SerializeObject(batch.Value, JsonConfiguration.Settings));
      }
      // Writes each batch as "<year>-batch.json" in the root models folder, then starts that
      // year's Revit with the batch path and log pipe name in its environment.
      foreach (var batchgroups in batches)
      {
        var revitYearKey = !batchgroups.Key.HasValue ? "unknown" : batchgroups.Key.ToString();
        var batchFile = new FileInfo(System.IO.Path.Combine(directory.FullName, revitYearKey + "-batch.json"));
        File.WriteAllText(batchFile.FullName, JsonConvert.SerializeObject(batchgroups.Value, Formatting.Indented));
        var revitPath = PublishCommand.GetRevitPath(batchgroups.Key);
        if (revitPath == null)
        {
          Logger.Error("ERROR: Revit {0} not found", batchgroups.Key);
        }
        else
        {
          var startInfo = new ProcessStartInfo(revitPath.FullName)
          {
            WorkingDirectory = revitPath.DirectoryName,
            Arguments = "/language ENU",
            Environment =
            {
              {
                "assemble.batch",
                batchFile.FullName
              },
              {
                "assemble.log",
                pipeReceiver.Name
              }
            },
            UseShellExecute = false
          };
          // In debug mode Revit is not started and the batch file is left on disk.
          if (!Debug)
          {
            Logger.Info("Launching: {0}", revitPath);
            using (var process = Process.Start(startInfo))
            {
              // Batches run one after another; the file is deleted only after Revit exits.
              process.WaitForExit();
              batchFile.Delete();
            }
          }
        }
      }
    }

    /// <summary>
    /// Lazy, so every unversioned model in a run shares one timestamp, taken at first use.
    /// </summary>
    private readonly Lazy<ModelVersionInfo> _defaultModelVersion = new Lazy<ModelVersionInfo>(() => new ModelVersionInfo {Name = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")});

    /// <summary>
    /// Attaches as links only loaded linked files that exist and sit in the host's own folder, with
    /// the folder compared case-insensitively. Links go through the FileInfo overload, so their own
    /// links are not followed.
    /// </summary>
    private ModelInfo GetModelInfo(RevitFile revitFile, Regex modelNameExpression)
    {
      var modelInfo = GetModelInfo(revitFile.File, modelNameExpression);
      if (!IgnoreLinks)
      {
        var linkedFiles = revitFile.LoadedLinkedRevitFiles.Where(lrf => lrf.Exists && lrf.DirectoryName.Equals(revitFile.File.DirectoryName, StringComparison.InvariantCultureIgnoreCase)).ToList();
        if (linkedFiles.Count > 0)
        {
          modelInfo.LinkedModels = new List<ModelInfo>();
          foreach (var lf in linkedFiles)
          {
            modelInfo.LinkedModels.Add(GetModelInfo(lf, modelNameExpression));
          }
        }
      }
      return modelInfo;
    }

    /// <summary>
    /// The version comes from the "version" group of the model expression; an empty group falls
    /// back to the shared timestamp version.
    /// </summary>
    private ModelInfo GetModelInfo(FileInfo file, Regex modelNameExpression)
    {
      var fileMatch = modelNameExpression.Match(file.Name);
      if (!fileMatch.Success) throw new ArgumentOutOfRangeException("Unable to match file name: '" + file.Name + "' to expression: '" + Configuration.ModelNameExpression + "'");
      var versionInfo = fileMatch.GetResult("version");
      var modelInfo = new ModelInfo {Name = fileMatch.GetResult("name"), Location = file.FullName, Version = !string.IsNullOrEmpty(versionInfo) ? new ModelVersionInfo {Name = versionInfo} : _defaultModelVersion.Value};
      return modelInfo;
    }

    /// <summary>
    /// Writes assemble-yyyyMMddHHmmss.log into the models root and adds a Trace rule to the
    /// existing NLog configuration. Reassigning Configuration makes NLog apply the new target.
    /// </summary>
    private FileInfo ConfigureLogging(DirectoryInfo directory)
    {
      var fileInfo = new FileInfo(System.IO.Path.Combine(directory.FullName, $"assemble-{DateTime.Now:yyyyMMddHHmmss}.log"));
      var fileTarget = new FileTarget
      {
        FileName = fileInfo.FullName,
        Encoding = Encoding.UTF8,
        Layout = "${time} [${pad:padding=5:inner=${level:uppercase=true}}] ${logger:shortName=true} - ${message}${onexception:${newline}${exception:format=tostring}}"
      };
      var config = LogManager.Configuration;
      config.AddTarget("file", fileTarget);
      config.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, fileTarget));
      LogManager.Configuration = config;
      return fileInfo;
    }

    /// <summary>
    /// With no year given, the newest install found from 2017 down to 2013 is used.
    /// </summary>
    private static FileInfo GetRevitPath(int? year)
    {
      return year.HasValue ? PublishCommand.GetRevitPath(year.Value) : PublishCommand.GetRevitPath(2017) ?? PublishCommand.GetRevitPath(2016) ?? PublishCommand.GetRevitPath(2015) ?? PublishCommand.GetRevitPath(2014) ?? PublishCommand.GetRevitPath(2013);
    }

    /// <summary>
    /// Looks first in the 64-bit registry, then in Program Files\Autodesk\Revit {year}, then under
    /// each ProductType folder name. Any exception ends the search and returns null.
    /// </summary>
    private static FileInfo GetRevitPath(int year)
    {
      try
      {
        using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var revitKey = localMachineKey.OpenSubKey($@"SOFTWARE\Autodesk\Revit\{year}"))
        {
          // Only product subkeys with the "REVIT-" prefix and ":0409" suffix are checked, and
          // those starting "REVIT-04" are skipped.
          foreach (var productKeyName in revitKey?.GetSubKeyNames().Where(k => k.StartsWith("REVIT-") && k.EndsWith(":0409")) ?? Enumerable.Empty<string>())
          {
            if (!productKeyName.StartsWith("REVIT-04"))
            {
              using (var productKey = revitKey.OpenSubKey(productKeyName))
              {
                try
                {
                  // A missing or unreadable InstallationLocation is swallowed so the next product
                  // key is tried.
                  var fileInfo = new FileInfo(System.IO.Path.Combine((string) productKey.GetValue("InstallationLocation"), "revit.exe"));
                  if (fileInfo.Exists)
                    return fileInfo;
                }
                catch
                {
                  //ignored
                }
              }
            }
          }
        }
        var directoryInfo = new DirectoryInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Autodesk"));
        var revitExe = new FileInfo(System.IO.Path.Combine(directoryInfo.FullName, $"Revit {year}" + @"\revit.exe"));
        if (revitExe.Exists)
          return revitExe;
        foreach (ProductType productType in System.Enum.GetValues(typeof (ProductType)))
        {
          if (productType != ProductType.Unknown)
          {
            // For 2013 the executable sits in a "program" subfolder, e.g. "Revit {type}
            // 2013\program\revit.exe".
            var productRevitExe = year != 2013 ? new FileInfo(System.IO.Path.Combine(directoryInfo.FullName, $"Revit {productType} {year}" + @"\revit.exe")) : new FileInfo(System.IO.Path.Combine(directoryInfo.FullName, $"Revit {productType} {year}" + @"\program\revit.exe"));
            if (productRevitExe.Exists)
              return productRevitExe;
          }
        }
      }
      catch
      {
        //ignored
      }
      return null;
    }

    /// <summary>
    /// Lazy, depth-first walk that yields a folder's own matches before those of its subfolders.
    /// </summary>
    private static IEnumerable<FileInfo> GetAllFiles(DirectoryInfo directory, string searchPattern)
    {
      foreach (var fileInfo in directory.GetFiles(searchPattern))
        yield return fileInfo;
      foreach (var subDirectory in directory.GetDirectories())
      {
        foreach (var allFile in PublishCommand.GetAllFiles(subDirectory, searchPattern))
          yield return allFile;
      }
    }
  }
}
