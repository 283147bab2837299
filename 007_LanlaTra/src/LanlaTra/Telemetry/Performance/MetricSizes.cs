/*
 * Counts integer sizes into a fixed set of upper-bounded buckets and reports them as a named
 * metric dictionary, along with count, zero count, mean and max. Buckets are added with AddBucket
 * and closed with AddFinalBucket, which sorts them and allocates one counter per bucket. AddValue
 * and CollectMetrics throw until AddFinalBucket has run. AddValue updates the counters with
 * Interlocked operations, and CollectMetrics reads them out and resets them, so each call reports
 * what was added since the previous call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace LanlaTra.Telemetry.Performance
{
	public class MetricSizes
	{
		private readonly string _prefix;
		/// <summary>
		/// One counter per bucket, indexed like the sorted _buckets; null until AddFinalBucket
		/// allocates it.
		/// </summary>
		private int[] _values;
		private readonly List<int> _buckets = new List<int>();
		private int _count;
		private int _zeros;

		private		long		_total;
		private		long		_max;

		/// <summary>
		/// True once AddFinalBucket has run; the attribute lets nullable analysis treat _values as
		/// non-null whenever this is true.
		/// </summary>
		[MemberNotNullWhen( true, nameof( _values ) )]
		private	bool				IsSealed
		{
			[MemberNotNullWhen( true, nameof( _values ) )] get;
			[MemberNotNullWhen( true, nameof( _values ) )] set;
		}

		public int Count { get => this._count; }

		public	MetricSizes( string prefix )
		{
			_prefix = prefix;
		}

		public	MetricSizes	AddBucket( int size )
		{
			if ( IsSealed )
				throw new InvalidOperationException( "MetricSizes are sealed, no new buckets can be added" );

			_buckets.Add( size );
			return this;
		}

		public	MetricSizes	AddFinalBucket( int size )
		{
			if ( IsSealed )
				throw new InvalidOperationException( "MetricSizes are sealed, AddFinalBucket cannot be called twice" );

			_buckets.Add( size );
			// Sorting lets buckets be added in any order, since AddValue takes the first bound the
			// size is below.
			_buckets.Sort();

			_values = new int[ _buckets.Count ];
			IsSealed = true;
			return this;
		}

		public	void	AddValue( int size )
		{
			if ( !IsSealed )
				throw new InvalidOperationException( "MetricSizes are not sealed, AddFinalBucket must be called before AddValue can be used" );

			// A zero is counted here and is also counted in whichever bucket it falls into below.
			if( size == 0 )
				Interlocked.Increment( ref _zeros );

			int		i = 0;
			// Bounds are exclusive: with buckets 1024, 4096 and int.MaxValue, both 2000 and 1024
			// land at index 1; a size not below the largest bound falls out of the loop and
			// throws.
			foreach ( int upper in _buckets )
			{
				if ( size < upper )
				{
					Interlocked.Increment( ref _values[ i ] );
					Interlocked.Increment( ref _count );
					Interlocked.Add( ref _total, size );

					if ( size > _max )
						_max = size;

					return;
				}

				i++;
			}

			throw new ArgumentOutOfRangeException( nameof( size ) );
		}

		public IReadOnlyDictionary<string, decimal> CollectMetrics()
		{
			if ( !IsSealed )
				throw new InvalidOperationException( "MetricSizes are not sealed, AddFinalBucket must be called before CollectMetrics can be used" );

			var metrics = new Dictionary<string, decimal>();

			int			bucketCount;
			int			zeroCount;
			long		totalSizes;
			long		maxSizes;

			//	make sure to copy data
			//
			for ( int i = 0; i < _buckets.Count; i++ )
			{
				// Keys take the bucket bound's label, e.g. a 4096 bound gives prefix.4k.
				string	key = this._prefix + "." + BucketSizeHumanReadable( this._buckets[ i ] );
				decimal	value = (decimal)this._values[ i ];

				metrics.Add( key, value );
			}

			//	clear buckets after copy
			//
			Array.Clear( _values, 0, _values.Length );

			// Each total is read and zeroed in one exchange, so the next collection starts from
			// zero.
			bucketCount = Interlocked.Exchange( ref _count, 0 );
			zeroCount = Interlocked.Exchange( ref _zeros, 0 );
			totalSizes = Interlocked.Exchange( ref _total, 0 );
			maxSizes = Interlocked.Exchange( ref _max, 0 );

			metrics.Add( _prefix + ".count", bucketCount );
			metrics.Add( _prefix + ".zeros", zeroCount );
			// Mean is total over count rounded to three places, e.g. 5000 over 3 gives 1666.667;
			// with no values recorded it is 0.
			metrics.Add( _prefix + ".mean", bucketCount > 0 ? Math.Round( (decimal)totalSizes / (decimal)bucketCount, 3 ) : 0 );

			metrics.Add( _prefix + ".max", maxSizes );

			return metrics;
		}

		public	override string	ToString()
		{
			string	FormatItem( int location )
			{
				return string.Format( "{{ {0}.{1}: {2} }}", _prefix, BucketSizeHumanReadable( _buckets[ location ] ), _values?[ location ] );
			}

			var sb = new StringBuilder();
			sb.Append( FormatItem( 0 ) );

			for ( int location = 1; location < _buckets.Count; location++ )
				sb.Append( ", " ).Append( FormatItem( location ) );

			sb.Append( string.Format( ", {{ {0}.count: {1} }}", _prefix, _count) );
			sb.Append( string.Format( ", {{ {0}.zeros: {1} }}", _prefix, _zeros ) );
			sb.Append( string.Format( ", {{ {0}.mean: {1} }}", _prefix, _count > 0 ? Math.Round( (decimal)_total / (decimal)_count, 3 ) : 0 ) );
			sb.Append( string.Format( ", {{ {0}.max: {1} }}", _prefix, _max ) );

			return sb.ToString();
		}

		private static string	BucketSizeHumanReadable( int size )
		{
			string	value;

			// Integer division truncates, so 1536 is labelled 1k; sizes from 1024*1024*1024 up to
			// just below int.MaxValue throw, while int.MaxValue labels the catch-all bucket.
			if ( size < 1024 )
			{
				value = FormattableString.Invariant( $"{size}" );
			}
			else if ( size < 1024 * 1024 )
			{
				value = FormattableString.Invariant( $"{size / 1024}k" );
			}
			else if ( size < 1024 * 1024 * 1024 )
			{
				value = FormattableString.Invariant( $"{size / 1024 / 1024}M" );
			}
			else if ( size == int.MaxValue )
			{
				value = "bigger";
			}
			else
			{
				throw new ArgumentOutOfRangeException( nameof( size ) );
			}

			return value;
		}
	}
}
