/*
 * Runs the nightly job as a separate dotnet process against a local Python stub that serves both
 * APIs. Each test checks the job's output, the data the stub holds and the saved settings. xUnit
 * builds a new instance per test, so each test gets a fresh stub, killed in Dispose. Run rewrites
 * the job's config from the shipped App.config before every run.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Xunit;

namespace TessituraMailChimpNightly.Tests;

public class NightlyJobTests : IDisposable
{
    private const string Job = "TessituraMailChimpNightly.dll";
    private readonly Process standIn = Start("python3", "../../../../stubs/server.py");

    public NightlyJobTests()
    {
        // the stand-in prints a line once it listens
        standIn.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        standIn.Kill();
        standIn.WaitForExit();
    }

    [Fact]
    public void SyncsKeywordsAndSavesTheSyncDate()
    {
        var started = DateTime.Now.AddSeconds(-1);
        // The order shows both phases: MailChimp changes are written first, then every list
        // address is upserted; Ben keeps his MailChimp casing in the first phase and appears
        // lower-cased in the second.
        Assert.Equal("""
            ann@example.org: unsubscribed, written to Tessitura
            Ben@Example.org: subscribed, written to Tessitura
            ann@example.org: in MailChimp as unsubscribed
            ben@example.org: in MailChimp as subscribed
            cy@example.org: in MailChimp as subscribed
            dee@example.org: in MailChimp as unsubscribed
            """, Run(settings => { }).Trim());
        Assert.Contains("\"No\"", Tessitura("Attributes?constituentId=1"));
        Assert.Contains("\"Yes\"", Tessitura("Attributes?constituentId=2"));
        Assert.True(Convert.ToDateTime(ConfigurationManager.OpenExeConfiguration(Job).AppSettings.Settings["LastSyncDate"].Value) >= started);
    }

    [Fact]
    public void SyncsEmarketIndicators()
    {
        // Going by the test name, Keywords 0 selects the Emarket method, so unsubscribed
        // constituent 1 gets indicator 2 and subscribed constituent 2 gets indicator 1.
        Run(settings => settings["Keywords"].Value = "0");
        Assert.Contains("{\"Id\": 2}", Tessitura("Constituents/1"));
        Assert.Contains("{\"Id\": 1}", Tessitura("Constituents/2"));
    }

    [Fact]
    public void RefusesToRunWithoutTheSettingsItNeeds()
    {
        // Run copies a fresh config each time, so exactly one setting is missing per run, and the
        // job must print the refusal instead of syncing.
        foreach (var missing in new[] { "MailChimpList", "TessituraList", "UnsubscribeAttributeValue", "Keywords" })
        {
            Assert.StartsWith("Unable to run the nightly sync", Run(settings => settings.Remove(missing)));
        }
    }

    private static Process Start(string program, string argument)
    {
        // Redirecting stdin lets Run close it so the job reads no input; stdout is redirected so
        // results can be read.
        return Process.Start(new ProcessStartInfo(program, [argument]) { RedirectStandardInput = true, RedirectStandardOutput = true });
    }

    private static string Tessitura(string path)
    {
        // .Result blocks until the reply arrives; the port must match the stub's.
        return new HttpClient().GetStringAsync("http://127.0.0.1:8765/tessitura/CRM/" + path).Result;
    }

    // runs the job, with no input, from the shipped settings changed as given
    private static string Run(Action<KeyValueConfigurationCollection> change)
    {
        // Overwriting the config on every run keeps one test's changes from reaching the next.
        File.Copy("../../../../src/App.config", Job + ".config", true);
        var config = ConfigurationManager.OpenExeConfiguration(Job);
        change(config.AppSettings.Settings);
        config.Save();
        var job = Start("dotnet", Job);
        job.StandardInput.Close();
        // ReadToEnd returns only once the job closes its output, normally when it exits.
        return job.StandardOutput.ReadToEnd();
    }
}
