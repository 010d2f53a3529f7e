/*
 * Checks how ChecklistsGroup.CreateGroups sorts checklist models into titled sections. Model wraps
 * an API Checklist in a ChecklistModel, setting only the flags and category fields that decide its
 * section. Sections flattens each group to "Title:name,name" so a test compares one string array.
 * The second test first registers an English ILocalise singleton in MvvmCross, and its expected
 * titles come from the cached category's Texts rather than its Name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.Questionare.Interfaces;
using MvvmCross;
using Xunit;
using TemplateCategory = Cosmos.CalsaRo.Renderers.SmartCore.DB.TemplateCategory;
using User = Cosmos.CalsaRo.Api.Models.User;

namespace CalsaRo.Tests.App
{
    public class ChecklistsGroupTests
    {
        /// <summary>
        /// New ids on every run: Fridges matches the one cached category in the second test, and
        /// Unknown matches none.
        /// </summary>
        static readonly Guid Fridges = Guid.NewGuid(), Unknown = Guid.NewGuid();

        static IChecklistModel Model(string name, bool started = false, bool completed = false,
            FollowUpTypes followUp = FollowUpTypes.None, string category = "", int sequence = 0, Guid? categoryId = null) =>
            new ChecklistModel(new Checklist
            {
                Name = name, Started = started, Completed = completed, FollowUpType = (int)followUp,
                CategoryName = category, CategorySequence = sequence, CategoryId = categoryId, LastChanged = DateTime.UtcNow
            });

        /// <summary>
        /// Categories may be null, as in the first test; the user passed in is always the one with
        /// Id 7.
        /// </summary>
        static string[] Sections(IList<TemplateCategory> categories, params IChecklistModel[] checklists) =>
            ChecklistsGroup.CreateGroups(checklists, categories, new User { Id = 7 })
                .Select(g => g.Title + ":" + string.Join(",", g.Checklists.Select(c => c.Name))).ToArray();

        [Fact]
        public void SectionsComeInTheirFixedOrderWithCategoriesBySequence()
        {
            var sections = Sections(null,
                Model("done", started: true, completed: true),
                Model("fresh"),
                Model("b", category: "Bakery", sequence: 2),
                Model("a", category: "Kitchen", sequence: 1),
                Model("going", started: true),
                Model("retest", followUp: FollowUpTypes.RETEST),
                Model("follow", followUp: FollowUpTypes.FOLLOW_UP),
                Model("items only", followUp: FollowUpTypes.FollowUpItemOnly, category: "Current"));

            // Kitchen (sequence 1) comes before Bakery (sequence 2) even though Bakery is passed
            // first. The FollowUpItemOnly checklist does not join Follow-ups and ends up in
            // Current with the unstarted one.
            Assert.Equal(new[] { "Follow-ups:follow", "Retests:retest", "In progress:going", "Kitchen:a", "Bakery:b",
                "Current:fresh,items only", "Finished:done" }, sections);
        }

        [Fact]
        public void CachedCategoriesNameTheSectionsAndUnknownOnesFallIntoCurrent()
        {
            Mvx.IoCProvider.RegisterSingleton<ILocalise>(() => new EnglishLocalise());
            var categories = new List<TemplateCategory>
            {
                new TemplateCategory { Id = Fridges, Name = "Fridges", Texts = "{\"en\":\"Cold storage\"}" }
            };

            var sections = Sections(categories,
                Model("temps", category: "ignored", categoryId: Fridges),
                Model("lost", categoryId: Unknown),
                Model("plain", category: "Bakery"));

            // "temps" takes its title from the cached category's English text because its id
            // matches, and its own category name is ignored. With a category list given, "plain"
            // gets no Bakery section from its name alone, and "lost", whose id is unknown, also
            // ends up in Current.
            Assert.Equal(new[] { "Cold storage:temps", "Current:plain,lost" }, sections);
        }

        class EnglishLocalise : ILocalise
        {
            public CultureInfo GetCurrentCultureInfo() => new CultureInfo("en-GB");
            public void SetLocale(CultureInfo ci) { }
        }
    }
}
