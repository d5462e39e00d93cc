using System.Net.Http;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Behavior;
using PriroNor.Services.Messaging;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.CommitteesPageTests;

namespace PriroNor.Tests.App;

public sealed class ViolationsPageTests
{
    [Fact]
    public async Task A_new_violation_shows_the_students_score_and_the_escalation_at_once()
    {
        using var http = new HttpClient();
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using (var db = school.Context()) await new BehaviorSeeder(db).EnsureInitializedAsync();
        var auth = new AuthService(http, new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new ViolationsPage(school.Context, db => new BehaviorService(db, new SystemDateTimeProvider()), db => new SmsService(db, http), auth);
        await page.OnActivatedAsync();

        await Run(page, "OpenAddAsync");

        Assert.Equal("لا مخالفات سابقة. درجة السلوك: 80", PageDriver.Field<SrLabel>(page, "_history").Text);
        Assert.StartsWith("أول ارتكاب لهذه المخالفة", PageDriver.Field<SrLabel>(page, "_preview").Text);
    }
}
