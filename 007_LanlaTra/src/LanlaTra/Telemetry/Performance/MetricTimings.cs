/*
 * Counts durations into a sorted set of upper-bounded TimeSpan buckets and reports per-bucket
 * counts plus count, zero count, mean and max as a named metric dictionary. Buckets are declared
 * with AddBucket and closed by AddFinalBucket, which sorts them and allocates the counters;
 * AddValue and CollectMetrics throw until then. The microsecond, millisecond and second helpers
 * convert a double to ticks and pass it to AddValue. CollectMetrics returns the counters and
 * resets them for the next interval. TimeSpanEx adds a microsecond factory for building bucket
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace LanlaTra.Telemetry.Performance
{
	public static class TimeSpanEx
	{
		/// <summary>
		/// A tick is 100 ns, so one microsecond is 10 ticks; 250 gives 2500 ticks, with the
		/// multiply done in long.
		/// </summary>
		public static	TimeSpan	FromMicroseconds( int microseconds )
		{
			return new TimeSpan( microseconds * 10L );
		}
	}

	public class MetricTimings
	{
		private readonly string _prefix;
		/// <summary>
		/// One counter per bucket, indexed like the sorted _buckets; null until AddFinalBucket
		/// allocates it.
		/// </summary>
		private int[] _values;
		private readonly List<TimeSpan> _buckets = new List<TimeSpan>();
		private int _count;
		private int _zeros;

		/// <summary>
		/// Running sum and largest value are kept in whole milliseconds, not ticks.
		/// </summary>
		private		long		_total;
		private		long		_max;

		[MemberNotNullWhen( true, nameof( _values ) )]
		private bool IsSealed
		{
			[MemberNotNullWhen( true, nameof( _values ) )] get;
			[MemberNotNullWhen( true, nameof( _values ) )] set;
		}

		public int Count { get => this._count; }

		public	MetricTimings( string prefix )
		{
			_prefix = prefix;
		}

		public	MetricTimings	AddBucket( TimeSpan upper )
		{
			if ( IsSealed )
				throw new InvalidOperationException( "MetricTimings are sealed, no new buckets can be added" );

			_buckets.Add( upper );
			return this;
		}

		public	MetricTimings	AddFinalBucket( TimeSpan upper )
		{
			if ( IsSealed )
				throw new InvalidOperationException( "MetricTimings are sealed, AddFinalBucket cannot be called twice" );

			_buckets.Add( upper );
			_buckets.Sort();

			_values = new int[ _buckets.Count ];
			IsSealed = true;
			return this;
		}

		public	void	AddValueMicroseconds( double microseconds )
		{
			// The cast truncates toward zero: 1.25 microseconds is 12.5 ticks and becomes 12.
			AddValue( new TimeSpan( (long)( microseconds * 10.0 ) ) );
		}

		public	void	AddValueMilliseconds( double milliseconds )
		{
			// Milliseconds times 10,000 ticks each: 2.5 becomes 25,000 ticks.
			AddValue( new TimeSpan( (long)( milliseconds * 10.0 * 1000.0 ) ) );
		}

		public	void	AddValueSeconds( double seconds )
		{
			AddValue( new TimeSpan( (long)( seconds * 10.0 * 1000.0 * 1000.0 ) ) );
		}

		public	void	AddValue( TimeSpan value )
		{
			if ( !IsSealed )
				throw new InvalidOperationException( "MetricTimings are not sealed, AddFinalBucket must be called before AddValue can be used" );

			// A zero duration is counted here and also in the bucket it falls into.
			if( value == TimeSpan.Zero )
				Interlocked.Increment( ref _zeros );

			int		i = 0;
			foreach ( TimeSpan upper in _buckets )
			{
				// Bounds are exclusive and the first bound above the value wins; a value at or
				// past the largest bound falls out of the loop and throws.
				if ( value < upper )
				{
					Interlocked.Increment( ref _values[ i ] );
					Interlocked.Increment( ref _count );
					// Fractional milliseconds are dropped, so 1.9 ms adds 1 to the total; mean and
					// max are therefore reported in milliseconds.
					Interlocked.Add( ref _total, (long)value.TotalMilliseconds );

					if ( value.TotalMilliseconds > _max )
						_max = (long)value.TotalMilliseconds;

					return;
				}

				i++;
			}

			throw new ArgumentOutOfRangeException( nameof( value ) );
		}

		public IReadOnlyDictionary<string, decimal> CollectMetrics()
		{
			if ( !IsSealed )
				throw new InvalidOperationException( "MetricTimings are not sealed, AddFinalBucket must be called before CollectMetrics can be used" );

			var metrics = new Dictionary<string, decimal>();

			int		bucketCount;
			int		zeroCount;
			long	totalTime;
			long	maxTime;

			//	make sure to save data before clearing
			//
			for ( int i = 0; i < _buckets.Count; i++ )
			{
				// Keys take the bound's label, e.g. a 250 ms bound gives prefix.250ms.
				string	key = this._prefix + "." + TimeSpanHumanReadable( this._buckets[ i ] );
				decimal	value = this._values[ i ];

				metrics.Add( key, value );
			}

			//	clear metrics after save
			//
			Array.Clear( _values, 0, _values.Length );

			// Each total is read and zeroed in one exchange, so the next collection starts from
			// zero.
			bucketCount = Interlocked.Exchange( ref _count, 0 );
			zeroCount = Interlocked.Exchange( ref _zeros, 0 );
			totalTime = Interlocked.Exchange( ref _total, 0 );
			maxTime = Interlocked.Exchange( ref _max, 0 );

			metrics.Add( _prefix + ".count", bucketCount );
			metrics.Add( _prefix + ".zeros", zeroCount );
			// Mean of the truncated milliseconds, rounded to three places; 0 when nothing was
			// recorded.
			metrics.Add( _prefix + ".mean", bucketCount > 0 ? Math.Round( totalTime / (decimal)bucketCount, 3 ) : 0 );

			metrics.Add( _prefix + ".max", maxTime );

			return metrics;
		}

		public	override string ToString()
		{
			string FormatItem( int location )
			{
				return string.Format( "{{ {0}.{1}: {2} }}", _prefix, TimeSpanHumanReadable( _buckets[ location ] ), _values?[ location ] );
			}

			var sb = new StringBuilder();
			sb.Append( FormatItem( 0 ) );

			for ( int location = 1; location < _buckets.Count; location++ )
				sb.Append(", ").Append( FormatItem( location ) );

			sb.Append( string.Format( ", {{ {0}.count: {1} }}", _prefix, _count ) );
			sb.Append( string.Format( ", {{ {0}.zeros: {1} }}", _prefix, _zeros ) );
			sb.Append( string.Format( ", {{ {0}.mean: {1} }}", _prefix, _count > 0 ? Math.Round( (decimal)_total / (decimal)_count, 3 ) : 0 ) );
			sb.Append( string.Format( ", {{ {0}.max: {1} }}", _prefix, _max ) );

			return sb.ToString();
		}

		private static string	TimeSpanHumanReadable( TimeSpan value )
		{
			string	erp;

			// Labels use the largest unit the bound stays under: 500 microseconds gives 500us, 250
			// ms gives 250ms, 1.5 s gives 1.5s and 90 s gives 1.5m; TimeSpan.MaxValue labels the
			// catch-all bucket, and any other bound of an hour or more throws.
			if ( value.TotalMilliseconds < 1.0 )
				erp = FormattableString.Invariant( $"{value.Ticks / 10}us" );
			else if ( value.TotalSeconds < 1.0 )
				erp = FormattableString.Invariant( $"{value.TotalMilliseconds}ms" );
			else if ( value.TotalMinutes < 1.0 )
				erp = FormattableString.Invariant( $"{ value.TotalSeconds }s" );
			else if ( value.TotalHours < 1.0 )
				erp = FormattableString.Invariant( $"{ value.TotalMinutes }m" );
			else if ( value == TimeSpan.MaxValue )
				erp = "longer";
			else
				throw new ArgumentOutOfRangeException( nameof( value ) );

			return erp;
		}
	}
}
