// Does the host program's part: makes the stand-in site, fills the connector's settings, and uploads each document
// named on the command line; then prints what the destination folder holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Braravik.Connector.SharePoint.Helpers;
using Braravik.Connector.SharePoint.SharePointApi;
using Braravik.Question.Models;
using Microsoft.SharePoint.Client;

namespace Braravik.Connector.SharePoint.Example
{
    public static class Program
    {
        public static void Main(string[] documents)
        {
            const string url = "http://sharepoint.example/sites/cases";
            // The folder where the uploads should land: the site path, the Documents library and
            // Cases/[CaseNumber], with the tag filled from the question's default value.
            const string folder = "/sites/cases/Documents/Cases/2026-042";
            // The [UNIQUENUMBER] tag in FileName gives each document a counted name. This way a
            // second document gets the next number instead of failing on a name that is already
            // taken.
            var settings = new SharePointSettings
            {
                RunTimeUrl = url,
                UserName = "ann",
                Password = "secret",
                DestinationLibraryTitle = "Documents",
                DestinationFolder = "Cases/[CaseNumber]",
                FileName = "Case [CaseNumber] [UNIQUENUMBER]",
                Fields = { new SharePointLibraryField { Key = "Title", Title = "Title", Value = "Letter of case [CaseNumber]" } }
            };
            var questions = new List<ConnectorQuestion> { new ConnectorQuestion { TagName = "CaseNumber", DefaultValue = "2026-042" } };
            // Only the context is kept. With no connection services handed in, the settings' user
            // name and password become its credentials.
            var context = AccessMethodManager.CreateAccessMethod(settings, url, null).Context;

            // the library that the site owner made
            context.Web.Lists.Add(new ListCreationInformation { Title = "Documents", TemplateType = (int)ListTemplateType.DocumentLibrary });
            context.ExecuteQuery();

            foreach (var document in documents)
            {
                try
                {
                    // Failures come out as ConnectorException and are printed, so one bad document
                    // doesn't stop the rest. The null file name leaves the naming to
                    // settings.FileName.
                    CommonFunctions.UploadDocument(settings, Console.WriteLine, Console.WriteLine, context, document, null,
                        CommonFunctions.SharepointUploadStrategy.SharepointStandard, null, questions);
                }
                catch (ConnectorException ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            var files = context.Web.GetFolderByServerRelativeUrl(folder).Files;
            context.Load(files);
            context.ExecuteQuery();
            // Each file's list item is only queued here. All of them are fetched by the single
            // ExecuteQuery below, which has to run before FieldValues can be read.
            foreach (var file in files)
                context.Load(file.ListItemAllFields);
            context.ExecuteQuery();
            Console.WriteLine(folder + " holds:");
            foreach (var file in files)
                Console.WriteLine(file.Name + ", " + file.Length + " bytes, " + string.Join(", ", file.ListItemAllFields.FieldValues.Select(field => field.Key + ": " + field.Value)));
        }
    }
}
