/*
 * Follows a queue of magnetic-strip segments whose ends are recognised by QR codes rather than by
 * position, passing a mag selection and speed to ChassisExecute each tick. AddPath queues segments
 * under a lock and allows at most one slowing segment. Track is an iterator that walks the
 * segments in order, yielding once per tick before it acts. MagSelect is a separate helper that
 * picks a sensor index from three validity flags and biases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Actions;
using ClumsyCore.Utilities;
using ClumsyCore.DTools;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Clumsy.Tracks;
using Chronicle = Foundation.Chronicle;

namespace DaldaVel.Clumsy.MotionControllers
{
	public class NaiveMagnetController
	{
		private List<NaiveMagnetTrack> _paths = new List<NaiveMagnetTrack>();

		public float FinishDistance;
		public float MaxSpeed;
		public float SlowSpeed;

		public Func<bool> PauseSend = () => false;
		public Func<int> ReadQrId;
		public Func<float> ReadQrRemainDistance;
		public Action<int, float> ChassisExecute;
		public Action<float, float, float> UpdateLocation;

		private bool _ended;
		private int _nSeg;

		public NaiveMagnetController()
		{
		}

		/// <summary>
		/// A slowing segment is the stopping one: it needs a destination QR id and only one may be
		/// queued. Once tracking reaches its QR, _ended makes further calls return false.
		/// </summary>
		public bool AddPath(int trackId, int magSelect, float speed, bool slowDown, int qrId, AbstractTrack track,
			Action start, Action finish)
		{
			lock (this)
			{
				if (_ended) return false;
				if (slowDown)
				{
					if (qrId == -1)
					{
						throw new Exception("Last naive magnet track must have qrId at dst site!");
					}

					if (this._paths.Any(_ => _.ShouldSlow))
					{
						throw new Exception("Naive magnet track should not stop twice!");
					}
				}

				this._paths.Add(new NaiveMagnetTrack(trackId, magSelect, qrId, speed, slowDown, track, start, finish));
				_nSeg++;
				Chronicle.Toast($"added track, total: {_nSeg}", $"{trackId}");
				return true;
			}
		}

		/// <summary>
		/// Returns -1 with no valid sensor and 0 with one. With two, select 2 maps to 1; with
		/// three, select is used as is. Select -1 asks GetMinid for the valid entry with the
		/// smallest absolute bias, returned by its position 0 to 2; valids (true,false,true) with
		/// biases 5 and -2 give 2. Any other select leaves -1.
		/// </summary>
		public static int MagSelect(int select, Tuple<bool, bool, bool> valids, Tuple<float, float, float> bais)
		{
			int GetMinid()
			{
				float min = 100000f;
				int minid = -1;
				for (int i = 0; i < 3; i++)
				{
					if ((i == 0 && valids.Item1) ||
						((i == 1 && valids.Item2) || (i == 2 && valids.Item3)))
					{
						if (i == 0 && Math.Abs(bais.Item1) < min)
						{
							min = Math.Abs(bais.Item1);
							minid = 0;

						}
						if (i == 1 && Math.Abs(bais.Item2) < min)
						{
							min = Math.Abs(bais.Item2);
							minid = 1;

						}
						if (i == 2 && Math.Abs(bais.Item3) < min)
						{
							min = Math.Abs(bais.Item3);
							minid = 2;

						}
					}
				}
				return minid;
			}

			var num = 0;
			var id = -1;

			if (valids.Item1) num++;
			if (valids.Item2) num++;
			if (valids.Item3) num++;
			Chronicle.Toast($"num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]", "magChoose");
			Chronicle.Log($"1:num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]");

			if (num == 0)
			{
				id = -1;
			}
			else if (num == 1)
			{
				id = 0;
			}
			else if (num == 2)
			{
				if (select == 0)
				{
					id = 0;
				}
				else if (select == 1)
				{
					id = 1;
				}
				else if (select == 2)
				{
					id = 1;
				}
				else if (select == -1)
				{
					id = GetMinid();
				}
			}
			else if (num == 3)
			{
				if (select == 0)
				{
					id = 0;
				}
				else if (select == 1)
				{
					id = 1;
				}
				else if (select == 2)
				{
					id = 2;
				}
				else if (select == -1)
				{
					id = GetMinid();
				}
			}

			Chronicle.Toast($"num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]", "magChoose2");
			Chronicle.Log($"2:num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]");

			return id;
		}

		/// <summary>
		/// Start runs before the loop; each pass yields first and then acts.
		/// </summary>
		public IEnumerable<bool> Track()
		{
			for (int i = 0; i < this._nSeg; i++)
			{
				var path = this._paths[i];
				bool attach = false;

				// Reports the segment's Src or Dst point with the tangent heading
				// QueryTangentPoint gives there.
				void UpdatePathLocation(bool dst)
				{
					var track = path.Track;
					var point = dst ? new Vector2(track.Dst.X, track.Dst.Y) : new Vector2(track.Src.X, track.Src.Y);
					var th = track.QueryTangentPoint(point).Item2;
					this.UpdateLocation?.Invoke(point.X, point.Y, th);
				}

				path.Start?.Invoke();
				while (true)
				{
					yield return true;

					if (this.PauseSend())
					{
						this.ChassisExecute?.Invoke(path.MagSelect, 0);
						continue;
					}

					// With no destination QR an inner segment ends at once. The last one keeps
					// driving until a later segment is queued, since _nSeg is reread.
					if (path.DstQrId == -1)
					{
						if (i < this._nSeg - 1)
						{
							break;
						}

						UpdatePathLocation(false);
						this.ChassisExecute?.Invoke(path.MagSelect, path.ShouldSlow ? this.SlowSpeed : path.Speed);
						continue;
					}

					var qrId = this.ReadQrId();
					if (qrId != path.DstQrId)
					{
						// Before its QR is read, the last segment runs at SlowSpeed if the
						// previous one ended at a QR, otherwise at its own speed.
						this.ChassisExecute?.Invoke(path.MagSelect, i == this._nSeg - 1 && i > 0 && this._paths[i - 1].DstQrId != -1 ? this.SlowSpeed : path.Speed);
						continue;
					}

					// At the stopping QR, creep at SlowSpeed until ReadQrRemainDistance falls
					// below FinishDistance, then send 0 and leave.
					if (path.ShouldSlow)
					{
						lock (this)
						{
							this._ended = true;
						}
						var remainDistance = this.ReadQrRemainDistance();
						UpdatePathLocation(false);
						if (remainDistance < this.FinishDistance)
						{
							this.ChassisExecute?.Invoke(path.MagSelect, 0);
							break;
						}

						this.ChassisExecute?.Invoke(path.MagSelect, this.SlowSpeed);
						continue;
					}

					// A last, non-slowing segment finishes on first sight of its QR and then holds
					// speed 0 while that QR is still read; an inner segment leaves at once.
					if (i == this._nSeg - 1)
					{
						path.Finish?.Invoke();
						attach = true;
						UpdatePathLocation(false);
					}

					while (this.ReadQrId() == path.DstQrId)
					{
						if (i == this._nSeg - 1)
						{
							this.ChassisExecute?.Invoke(path.MagSelect, 0);
							yield return true;
						}
						else
						{
							break;
						}
					}

					break;
				}

				// Finish runs here unless the last-segment branch already called it.
				UpdatePathLocation(true);
				if (!attach)
				{
					path.Finish?.Invoke();
				}
			}
		}
	}

	/// <summary>
	/// Settings for one queued segment, as given to AddPath.
	/// </summary>
	class NaiveMagnetTrack
	{
		public int TrackId;
		public int MagSelect;
		public int DstQrId;
		public float Speed;
		public bool ShouldSlow;
		public Action Start;
		public Action Finish;
		public AbstractTrack Track;

		public NaiveMagnetTrack(int trackId, int magSelect, int qrId, float speed, bool shouldSlow, AbstractTrack track,
			Action start, Action finish)
		{
			this.TrackId = trackId;
			this.MagSelect = magSelect;
			this.DstQrId = qrId;
			this.Speed = speed;
			this.ShouldSlow = shouldSlow;
			this.Start = start;
			this.Finish = finish;
			this.Track = track;
		}
	}
}
