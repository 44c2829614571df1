// Drives the back end as the MES host does: AppEngine.Start with the shipped settings, against the stand-in server in-process.
using System.Text;
using com.rallarex.working;
using Newtonsoft.Json.Linq;
using Xunit;

public class BackEndFixture
{
    public readonly AppMesEventService Service;

    public BackEndFixture()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // as the host does
        string files = Directory.CreateTempSubdirectory("files").FullName;
        foreach (string name in new[] { "photo.jpg", "scan.png", "图片.png" })
        {
            File.WriteAllText(Path.Combine(files, name), name);
        }
        AppServer.Start(files);
        new AppEngine().Start(new[] { Directory.CreateTempSubdirectory("backend").FullName });
        // Last() takes the service that this Start registered, which assumes Start added one. The
        // cast throws if the last service is of another type.
        Service = (AppMesEventService)MesEngine.Services.Last();
    }
}

/// <summary>
/// Through ICollectionFixture, xUnit creates one BackEndFixture for every test in the "backend"
/// collection and runs those tests one at a time. That is why they can share the server's static
/// queues.
/// </summary>
[CollectionDefinition("backend")]
public class BackEndCollection : ICollectionFixture<BackEndFixture>
{
}

[Collection("backend")]
public class BackEndTests
{
    private static readonly string ServerUrl = MesContext.Get_ConfigValue("AppServerUrl");
    private readonly BackEndFixture backEnd;

    public BackEndTests(BackEndFixture backEnd)
    {
        this.backEnd = backEnd;
    }

    /// <summary>
    /// Clears Messages first so that a post left over from an earlier test is not taken. Then sends
    /// the message to every WebSocket client and waits up to 20 seconds for the first json posted
    /// to /sendmsg.
    /// </summary>
    private static JObject Relay(string message)
    {
        AppServer.Messages.Clear();
        AppServer.Broadcast(message);
        string json = null;
        Assert.True(SpinWait.SpinUntil(() => AppServer.Messages.TryDequeue(out json), 20000), "no json was posted");
        return JObject.Parse(json);
    }

    /// <summary>
    /// Received is never cleared, so this count only grows; callers compare it before and after an
    /// action.
    /// </summary>
    private static int Greetings()
    {
        return AppServer.Received.Count(text => text == "9392");
    }

    [Fact]
    public void StartDoesNothingUnlessSwitchedOn()
    {
        int registered = MesEngine.Services.Count;
        // Settings is the live dictionary behind Get_ConfigValue, so this switches the engine off
        // for this one call. The finally block restores "1" even if the assertion fails.
        MesContext.Settings["AppEngine_Start"] = "0";
        try
        {
            Assert.Equal(0, new AppEngine().Start(new[] { "/elsewhere" }));
        }
        finally
        {
            MesContext.Settings["AppEngine_Start"] = "1";
        }
        Assert.Equal(registered, MesEngine.Services.Count);
        Assert.NotEqual("/elsewhere", AppEngine.GetRootDir());
    }

    [Fact]
    public void ConnectsAndReconnectsWithItsGreeting()
    {
        Assert.Contains(backEnd.Service, MesEngine.Services);
        int before = Greetings();
        // Requires that at least one greeting has already arrived since the fixture started.
        Assert.True(before > 0);
        backEnd.Service.Reconnect();
        Assert.True(SpinWait.SpinUntil(() => Greetings() > before, 10000), "no 9392 after Reconnect");
    }

    [Fact]
    public void ImageMessageFilesAreUploadedByIdAndByUrl()
    {
        JObject json = Relay("{\"ID\":\"1\",\"Apptypes\":[{\"id\":\"1\",\"pkgIDs\":\"photo.jpg\"},{\"id\":\"2\",\"pkgIDs\":\"" + ServerUrl + "/files/scan.png\"}]}");
        Assert.Matches("^[0-9a-f]{32}\\.jpg$", (string)json["Apptypes"][0]["pkgIDs"]);
        Assert.Matches("^[0-9a-f]{32}\\.png$", (string)json["Apptypes"][1]["pkgIDs"]);
        // The downloaded copies are expected to be gone from the save folder once the json is
        // posted.
        Assert.Empty(Directory.GetFiles(AppEngine.GetRootDir() + MesContext.Get_ConfigValue("AppSavePath")));
    }

    [Fact]
    public void ImageMessageFileTheServerLacksBecomesEmpty()
    {
        JObject json = Relay("{\"ID\":\"2\",\"Apptypes\":[{\"id\":\"1\",\"pkgIDs\":\"missing.jpg\"}]}");
        // The server answers 404 for missing.jpg, and the entry's pkgIDs is expected to come back
        // empty.
        Assert.Equal("", (string)json["Apptypes"][0]["pkgIDs"]);
    }

    [Fact]
    public void EventMessageDecodesGb2312UrlsAndLeavesEmptyOnesAlone()
    {
        // The first entry's URL is percent-encoded in GB2312. The second entry has an empty
        // file_url, and its pkgIDs must stay unchanged.
        JObject json = Relay("{\"id\":\"9\",\"submittype\":[{\"id\":\"1\",\"file_url\":\"" + ServerUrl + "/files/%CD%BC%C6%AC.png\",\"pkgIDs\":\"\"},{\"id\":\"2\",\"file_url\":\"\",\"pkgIDs\":\"keep\"}]}");
        Assert.Equal(ServerUrl + "/files/图片.png", (string)json["submittype"][0]["file_url"]);
        Assert.Matches("^[0-9a-f]{32}\\.png$", (string)json["submittype"][0]["pkgIDs"]);
        Assert.Equal("keep", (string)json["submittype"][1]["pkgIDs"]);
    }
}
