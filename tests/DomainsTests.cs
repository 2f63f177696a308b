/*
 * Exercises DomainsViewModel on three authoritative domains and one email address policy, which
 * Page loads into a view model built with a null constructor argument. The tests check which
 * domains Load offers, which steps PreviewPlanCommand builds for different options, that changing
 * an input clears a preview, and when DomainUsage allows removal.
 */
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;
using Xunit;

namespace ExchangeCertManager.Tests;

public class DomainsTests
{
    private static DomainsViewModel Page()
    {
        // Load takes the accepted domains first and then the email address policies.
        var page = new DomainsViewModel(null!);
        page.Load(
        [
            new() { Name = "ad.contoso.com", DomainName = "ad.contoso.com", DomainType = "Authoritative", Default = true },
            new() { Name = "contoso.com", DomainName = "contoso.com", DomainType = "Authoritative" },
            new() { Name = "contoso.mail.onmicrosoft.com", DomainName = "contoso.mail.onmicrosoft.com", DomainType = "Authoritative" },
        ],
        [
            new() { Name = "Default Policy", Priority = "Lowest", Templates = ["SMTP:%m@ad.contoso.com", "smtp:%m@contoso.mail.onmicrosoft.com"] },
        ]);
        return page;
    }

    [Fact]
    public void Load_picks_the_default_and_an_internal_domain_to_retire_and_leaves_Microsoft_out()
    {
        var page = Page();
        // The default accepted domain is the initial target.
        Assert.Equal("ad.contoso.com", page.TargetDomain);
        // The onmicrosoft.com domain is left out of the choices.
        Assert.Equal(["ad.contoso.com", "contoso.com"], page.DomainNames);
        Assert.Null(page.RetireDomain);   // the only internal-looking one is the default
    }

    [Fact]
    public void Preview_makes_the_new_domain_default_and_primary_keeping_the_old_as_secondary()
    {
        var page = Page();
        page.TargetDomain = "contoso.com";
        // Three steps: make contoso.com the default, rewrite the policy's templates, then apply
        // the policy.
        page.PreviewPlanCommand.Execute(null);

        Assert.True(page.HasPlan);
        Assert.Equal(3, page.Steps.Count);
        Assert.Equal("Set-AcceptedDomain -Identity 'contoso.com' -MakeDefault $true", page.Steps[0].Command);
        // The new primary SMTP template comes first. The old primary is kept as lowercase smtp, a
        // secondary, and the onmicrosoft.com template stays last.
        Assert.Equal("Set-EmailAddressPolicy -Identity 'Default Policy' -EnabledEmailAddressTemplates " +
                     "'SMTP:%m@contoso.com','smtp:%m@ad.contoso.com','smtp:%m@contoso.mail.onmicrosoft.com'", page.Steps[1].Command);
        Assert.Equal("Update-EmailAddressPolicy -Identity 'Default Policy'", page.Steps[2].Command);
        Assert.True(page.ApplyPlanCommand.CanExecute(null));
    }

    [Fact]
    public void Preview_drops_the_old_domain_but_keeps_the_Microsoft_template()
    {
        var page = Page();
        page.TargetDomain = "contoso.com";
        page.DropDomain = "ad.contoso.com";
        page.KeepOldAsSecondary = false;
        page.ApplyPolicyNow = false;
        // Dropping the old domain removes its template. With ApplyPolicyNow off, the Update step
        // is left out, which leaves two steps.
        page.PreviewPlanCommand.Execute(null);

        Assert.Equal(2, page.Steps.Count);
        Assert.EndsWith("'SMTP:%m@contoso.com','smtp:%m@contoso.mail.onmicrosoft.com'", page.Steps[1].Command);
        Assert.Contains("won't be applied yet", page.PlanSummary);
    }

    [Fact]
    public void Preview_with_nothing_to_change_cannot_be_applied_and_a_changed_input_voids_it()
    {
        var page = Page();
        // The target is still the current default, so the plan has no steps and Apply stays
        // disabled.
        page.PreviewPlanCommand.Execute(null);
        Assert.Empty(page.Steps);
        Assert.StartsWith("Nothing to change", page.PlanSummary);
        Assert.False(page.ApplyPlanCommand.CanExecute(null));

        page.TargetDomain = "contoso.com";
        page.PreviewPlanCommand.Execute(null);
        // Changing any input after a preview clears HasPlan.
        page.KeepOldAsSecondary = false;
        Assert.False(page.HasPlan);
    }

    [Fact]
    public void Usage_blocks_removal_only_for_primaries_and_policies()
    {
        var usage = new DomainUsage { Domain = "ad.contoso.com" };
        usage.Secondary.Add(("Jo", "contoso.com/Users/Jo", "UserMailbox", "jo@ad.contoso.com"));
        usage.Connectors.Add("Outbound");
        // Secondary addresses and connectors don't stop the domain from being removed, but a
        // policy that uses it does.
        Assert.True(usage.CanRemove);
        usage.Policies.Add("Default Policy");
        Assert.False(usage.CanRemove);
    }
}
