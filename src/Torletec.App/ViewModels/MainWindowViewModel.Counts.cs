/*
 * Refreshes the item counts shown beside categories and collections in the main window. The
 * database groups the link rows by category or collection id and counts each group, and the
 * results come back as an id-to-count dictionary. Categories go to a recursive helper, while the
 * flat collection list is updated in place here.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Torletec.App.Services;
using Torletec.Core.Entities;
using Torletec.Data;
using Torletec.Imaging.Services;
using Torletec.Scanner.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Velopack;
using Velopack.Sources;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	private sealed record DuplicateSearchResult(string Hash, bool IsExact, List<ImageAsset> Assets);

	private async Task UpdateCategoryCountsAsync()
	{
		// The grouping and counting run in the database, so only id and count pairs are loaded
		// rather than every link row.
		var counts = await _db.ImageAssetCategories
			.GroupBy(ic => ic.CategoryId)
			.Select(g => new { CategoryId = g.Key, Count = g.Count() })
			.ToDictionaryAsync(x => x.CategoryId, x => x.Count);

		UpdateCategoryCountsRecursive(Categories, counts);
	}

	private async Task UpdateCollectionCountsAsync()
	{
		var counts = await _db.ImageAssetCollections
			.GroupBy(ic => ic.CollectionId)
			.Select(g => new { CollectionId = g.Key, Count = g.Count() })
			.ToDictionaryAsync(x => x.CollectionId, x => x.Count);

		foreach (var collection in Collections)
		{
			// A collection with no link rows is missing from the dictionary, so it gets 0 instead
			// of keeping its previous count.
			collection.Count = counts.TryGetValue(collection.Id, out var c) ? c : 0;
		}
	}
}
