using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Pelmetro.WebService.Entities;

public static class WebApplicationUtilities
{
    public static WebApplication[] GetWebApplications()
    {
        // ContentService lists content web applications only, so Central Administration is not
        // among them.
        return SPWebService.ContentService.WebApplications.Cast<SPWebApplication>().Select(x => new WebApplication
        {
            Id = x.Id,
            Name = x.Name,
            AlternateUrls = x.AlternateUrls.Cast<SPAlternateUrl>().Select(u => u.IncomingUrl).ToArray()
        }).ToArray();
    }

    public static int GetSiteCollectionsCount(Guid webAppId)
    {
        return SPWebService.ContentService.WebApplications[webAppId].Sites.Count;
    }

    /// <summary>
    /// At most count site collections from offset on; one that fails to read is reported in Exceptions.
    /// </summary>
    public static GetSiteCollectionsResults GetSiteCollections(Guid webAppId, bool includeSubSites, int offset, int count)
    {
        SPSiteCollection sites = SPWebService.ContentService.WebApplications[webAppId].Sites;
        List<SiteCollection> siteCollections = new List<SiteCollection>();
        List<string> exceptions = new List<string>();
        // Example: with 12 sites, offset 10 and count 5 read sites 10 and 11. A site that fails
        // still uses up a slot in count.
        for (int i = offset; i < sites.Count && i - offset < count; i++)
        {
            try
            {
                // The indexer opens a new SPSite, which this scope disposes.
                using (SPSite site = sites[i])
                {
                    SPWeb rootWeb = site.RootWeb;
                    siteCollections.Add(new SiteCollection
                    {
                        Id = site.ID,
                        Title = rootWeb.Title,
                        LCID = rootWeb.Language,
                        LastModifiedDate = site.LastContentModifiedDate,
                        Address = site.Url,
                        WebTemplateName = rootWeb.WebTemplate + "#" + rootWeb.Configuration,
                        Webs = includeSubSites ? GetWebs(site) : null
                    });
                }
            }
            catch (Exception ex)
            {
                // One unreadable site does not stop the page; its error text is returned beside
                // the sites read.
                exceptions.Add(ErrorFormatter.Format(ex));
            }
        }
        return new GetSiteCollectionsResults { SiteCollections = siteCollections.ToArray(), HasError = exceptions.Count > 0, Exceptions = exceptions.ToArray() };
    }

    private static Web[] GetWebs(SPSite site)
    {
        List<Web> webs = new List<Web>();
        // AllWebs hands out a new SPWeb on each step, so each one is disposed once read.
        foreach (SPWeb web in site.AllWebs)
        {
            using (web)
            {
                webs.Add(new Web { Title = web.Title, Url = web.Url });
            }
        }
        return webs.ToArray();
    }
}
