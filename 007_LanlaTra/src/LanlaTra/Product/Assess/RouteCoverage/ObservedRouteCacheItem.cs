/*
 * Gives observed routes value equality so they can act as dictionary keys. Equals compares the
 * three strings ordinally and the EventSources lists element by element in order. GetHashCode
 * folds the same fields with a multiply-by-31 step, so equal items always hash alike.
 */
using System.Collections.Generic;
using System.Linq;
using static Telrario.TeamServer.Services.Commands.SendObservedRoute;

namespace LanlaTra.Product.Assess.RouteCoverage
{
	/// <summary>
	/// A type to store cached observed routes.
	/// </summary>
	public class ObservedRouteCacheItem
	{
		public string ValidCoverageUri { get; init; }

		public string RouteSignature { get; init; }

		public string Method { get; init; }

		public List<Source> EventSources { get; init; }

		public ObservedRouteCacheItem(string validCoverageUri, string routeSignature, string method, List<Source> eventSources)
		{
			ValidCoverageUri = validCoverageUri;
			RouteSignature = routeSignature;
			Method = method;
			EventSources = eventSources;
		}

		public override bool Equals(object obj)
		{
			var other = obj as ObservedRouteCacheItem;
			if (other == null)
			{
				return false;
			}

			if (ValidCoverageUri != other.ValidCoverageUri ||
			    RouteSignature != other.RouteSignature ||
			    Method != other.Method)
			{
				return false;
			}

			// A null list equals only another null list; an empty list and a null list are
			// unequal.
			if (EventSources == null || other.EventSources == null)
			{
				return EventSources == null && other.EventSources == null;
			}

			// SequenceEqual uses each Source's own Equals, and order matters: lists [a, b] and [b,
			// a] are unequal.
			return EventSources.SequenceEqual(other.EventSources);
		}

		public override int GetHashCode()
		{
			int hash = 757602046;
			hash = hash * 31 + (ValidCoverageUri == null ? 0 : ValidCoverageUri.GetHashCode());
			hash = hash * 31 + (RouteSignature == null ? 0 : RouteSignature.GetHashCode());
			hash = hash * 31 + (Method == null ? 0 : Method.GetHashCode());

			// A null list and an empty list both skip this loop and give the same hash. That is
			// allowed, because unequal items may share a hash.
			if (EventSources != null)
			{
				foreach (var source in EventSources)
				{
					hash = hash * 31 + (source == null ? 0 : source.GetHashCode());
				}
			}

			return hash;
		}
	}
}
