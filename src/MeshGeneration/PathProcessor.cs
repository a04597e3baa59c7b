/*
 * Turns a parsed machining program, held as a tree of named blocks of command items, into a flat
 * list of ncMove path segments, then adds tool compensation, kinematic lengths and timing.
 * MoveBuilder.Run builds a StartState from the machine definition and walks the root block's items
 * in ProcessBlocks. Each command either updates that modal state, passed by ref through every
 * nested builder for sub-programs, branches and loops, or becomes a MoveCommand that ApplyState
 * resolves against the state and ToMove converts. Jumps, loops and program switches restart the
 * item walk and skip items up to a target block number or comment marker, held in the static
 * machineState that all builders of a run share. ApplyToolCompensation, ApplyKinematics and
 * ComputeTimes work on the list BuildMoves returns, reading the types, lengths, tools and feeds
 * the builder wrote.
 */
using App.Strings;
using BeldeNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MeshGeneration
{
	/// <summary>
	/// Groups the builder, the command item types, the geometry helpers and the static
	/// post-processing passes; its single static field, machineState, is the state they all share
	/// during a run.
	/// </summary>
	class PathProcessor
	{
		/// <summary>
		/// One level of program walking: the value of Blocks supplies the items to run, and its
		/// children are the sub-programs and labelled blocks that can be called from them. Nested
		/// calls create fresh builders that share this one's Stock object and the same StartState
		/// by ref, and their moves are appended to the caller's result.
		/// </summary>
		internal class MoveBuilder
		{
			/// <summary>
			/// Signature of listeners told the share of items walked so far; setting Cancel on the
			/// arguments stops the walk.
			/// </summary>
			internal delegate void ProgressHandler(object sender, ProgressEventArgs e);

			internal class ProgressEventArgs : EventArgs
			{
				/// <summary>
				/// Runs from 0 to 100; ProcessBlocks sends 100 when it reaches the end of its items
				/// or a program end.
				/// </summary>
				internal int Percent;

				/// <summary>
				/// Read only after the intermediate reports; setting it during a final 100 report
				/// has no effect.
				/// </summary>
				public bool Cancel = false;
				internal ProgressEventArgs(int percent)
				{
					Percent = percent;
				}
			}

			internal List<ncMove> Moves;
			/// <summary>
			/// The root value starts as a new ProgramBlock; callers fill its items (or replace the
			/// value) and its children before ProcessBlocks.
			/// </summary>
			internal Tree<ProgramBlock> Blocks;
			/// <summary>
			/// Run replaces it with a copy of the definition's default stock. WorkArea commands
			/// change it in place, and nested builders hold the same object, so their changes reach
			/// the caller and BuildMoves.
			/// </summary>
			internal ncStock Stock;
			/// <summary>
			/// Set when a listener cancels; a later ProcessBlocks call on this builder then returns
			/// an empty result at once.
			/// </summary>
			internal bool finished = false;

			/// <summary>
			/// Null until a handler is added. Nested builders are created without handlers, so only
			/// the builder the handlers were added to reports progress.
			/// </summary>
			private ProgressHandler progressHandler;

			internal MoveBuilder()
			{
				Moves = new List<ncMove>();
				Blocks = new Tree<ProgramBlock>(new ProgramBlock());
			}

			/// <summary>
			/// Adds a listener without locks: it combines the handler with the value read,
			/// publishes it with CompareExchange, and retries if another thread replaced the
			/// delegate in between, so concurrent adds and removes are not lost.
			/// </summary>
			internal void AddProgressHandler(ProgressHandler handler)
			{
				ProgressHandler current = progressHandler;
				ProgressHandler previous;
				do
				{
					previous = current;
					ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
					current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
				}
				while (current != previous);
			}

			/// <summary>
			/// Same retry loop as AddProgressHandler, with Delegate.Remove; removing a handler that
			/// is not present leaves the delegate as it was.
			/// </summary>
			internal void RemoveProgressHandler(ProgressHandler handler)
			{
				ProgressHandler current = progressHandler;
				ProgressHandler previous;
				do
				{
					previous = current;
					ProgressHandler reduced = (ProgressHandler)Delegate.Remove(previous, handler);
					current = Interlocked.CompareExchange(ref progressHandler, reduced, previous);
				}
				while (current != previous);
			}

			/// <summary>
			/// Entry point for one conversion. It resets the shared machineState (loop counter,
			/// jump target, marker, evaluator), builds the modal start from the definition, and
			/// walks the program against def.Clone(), which OffsetTable, OffsetSelect and SetHome
			/// commands then modify. The move list is then fixed up before it is returned.
			/// </summary>
			internal MoveBuilder Run(ncMachineDef def)
			{
				Stock = def.DefaultStock.Clone();
				// The evaluator gets the angle factor as radians per program angle unit; a factor
				// of 1 gives π/180 ≈ 0.01745.
				machineState = new MachineState(def.ConversionFactorAngle * Math.PI / 180.0);
				// StartState is built from def itself, before the clone, so home, offsets and
				// variables come from the caller's definition.
				StartState state = new StartState(def);
				MoveBuilder result = ProcessBlocks(def.Clone(), ref state);

				// An empty program still yields one rapid at the start position, marked with line
				// −999, so callers get at least one move, even after a cancel.
				if (!result.Moves.Any())
				{
					state.Line = -999;
					state.MoveType = ncMove.MoveType.Rapid;
					result.Moves.Add(state.ToMove());
				}
				else
				{
					// Moves before the first tool change carry tool 0; they get the first non-zero
					// tool number. For example tools 0,0,3,0,5 become 3,3,3,0,5, because the loop
					// stops at the first non-zero entry.
					if (result.Moves.Find((ncMove p) => p.ToolNb != 0) != null)
					{
						int toolNumber = result.Moves[result.Moves.FindIndex((ncMove p) => p.ToolNb != 0)].ToolNb;
						for (int i = 0; i < result.Moves.Count; i++)
						{
							if (result.Moves[i].ToolNb == 0)
							{
								result.Moves[i].ToolNb = toolNumber;
							}
							else
							{
								// Setting i to Count ends the loop at the first move that already
								// has a tool.
								i = result.Moves.Count;
							}
						}
					}
				}

				return result;
			}

			/// <summary>
			/// Walks this builder's items against the modal state, which each command reads and
			/// updates in order and which is shared by ref with all nested walks, so a sub-program
			/// leaves its end position, feed, offsets and modes to the caller. The result shares
			/// Stock and the root block name but starts with no moves. The outer do-while repeats
			/// the walk whenever a jump, loop, switch or nested program end sets restart.
			/// </summary>
			internal MoveBuilder ProcessBlocks(ncMachineDef def, ref StartState state)
			{
				MoveBuilder result = new MoveBuilder();
				result.Stock = Stock;
				result.Blocks.GetValue().Name = Blocks.GetValue().Name;
				// A cancelled builder produces nothing more.
				if (finished)
				{
					return result;
				}
				bool restart;
				do
				{
					restart = false;
					bool skipping = false;
					// A pending block-number jump (StopAt) or program-switch marker, left by an
					// earlier pass or a nested walk, makes this pass skip items until the target
					// is reached.
					if (machineState.StopAt > 0)
					{
						skipping = true;
					}
					if (machineState.CurrentMarker != StringTable.Text0())
					{
						skipping = true;
					}
					int percent = 0;
					// The loop also tests restart, so a jump or switch ends this pass at once and
					// the do-while begins the next one from the first item.
					for (int i = 0; i < Blocks.GetValue().Items.Count && !restart; i++)
					{
						// Reports only when the integer percent changes: with 200 items, i=1 gives
						// 0 and i=2 gives 1, so there are at most about a hundred reports per walk
						// and none for the first item.
						if (percent != i * 100 / Blocks.GetValue().Items.Count)
						{
							percent = i * 100 / Blocks.GetValue().Items.Count;
							ProgressEventArgs args = new ProgressEventArgs(percent);
							progressHandler?.Invoke(this, args);
							// Cancelling stops this walk only; the moves gathered so far are
							// returned.
							if (args.Cancel)
							{
								finished = true;
								return result;
							}
						}
						BlockItem item = Blocks.GetValue().Items[i];
						// Refreshes the state's axis-linked variables from its own end position
						// before each item, so expressions in the item see the current position.
						state.UpdateVariables(state);
						// Target of a Loop command: skipping stops at the first item whose Block
						// number equals StopAt (StopAt 30 resumes at the first item of block 30),
						// and the jump is cleared.
						if (machineState.StopAt > 0 && item.Block == machineState.StopAt)
						{
							skipping = false;
							machineState.StopAt = 0;
						}
						// Target of a ProgramSwitch: skipping stops at the comment item whose text
						// equals the marker, which is then cleared; the comment itself does
						// nothing.
						if (machineState.CurrentMarker != StringTable.Text0() && item.Kind == BlockItem.CommandKind.Comment && item is CommentCommand && ((CommentCommand)item).Text == machineState.CurrentMarker)
						{
							machineState.CurrentMarker = StringTable.Text0();
							skipping = false;
						}
						// Skipped items have no effect at all, not even on modal state.
						if (!skipping)
						{
							// Each case ends with continue, except ProgramEnd, which returns;
							// kinds with no case here, such as ProgramCall, ReferenceArea or
							// ToolOffset, are passed over.
							switch (item.Kind)
							{
								case BlockItem.CommandKind.Move:
									// Set when the previous move left the modal bevel in Applied
									// mode (a Locked bevel); that move's end angle is fixed up
									// below once this move's direction is known.
									bool bevelApplied = false;
									if (item is MoveCommand move)
									{
										if (state.BevelEnd != null && state.BevelEnd.Mode == BevelState.BevelMode.Applied)
										{
											bevelApplied = true;
											state.BevelEnd.Mode = BevelState.BevelMode.Tangent;
										}
										// A mode selector lets an expression choose the type: 0
										// rapid, 1 linear, 2 clockwise, 3 counter-clockwise; any
										// other value keeps the modal type. The choice becomes
										// modal.
										if (move.ModeSelector != null)
										{
											move.ModeSelector.Resolve(state.Variables);
											switch ((int)move.ModeSelector.Value)
											{
												case 0:
													move.MoveType = ncMove.MoveType.Rapid;
													break;
												case 1:
													move.MoveType = ncMove.MoveType.Linear;
													break;
												case 2:
													move.MoveType = ncMove.MoveType.CircularCW;
													break;
												case 3:
													move.MoveType = ncMove.MoveType.CircularCCW;
													break;
												default:
													move.MoveType = state.MoveType;
													break;
											}
											state.MoveType = move.MoveType;
										}
										// Undefined means the block gave no type, so the modal
										// type applies; any type given becomes the new modal type.
										// If the modal type is Undefined too, no case below
										// matches and no move is emitted.
										if (move.MoveType == ncMove.MoveType.Undefined)
										{
											move.MoveType = state.MoveType;
										}
										else
										{
											state.MoveType = move.MoveType;
										}

										switch (move.MoveType)
										{
											case ncMove.MoveType.Rapid:
											case ncMove.MoveType.Linear:
												// Home return: the move is resolved on a copy of the
												// state with work offsets and offset angles zeroed,
												// so only the reference shift is added, and it is
												// forced to rapid. Only the resulting end position
												// and angles go back to the live state, which keeps
												// its offsets.
												if (move.ReturnToHome)
												{
													StartState homeState = state.Clone();
													homeState.Offset = new VectorExpression(0.0, 0.0, 0.0);
													homeState.OffsetAngles = new VectorExpression(0.0, 0.0, 0.0);
													move.MoveType = ncMove.MoveType.Rapid;
													result.Moves.Add(move.ApplyState(ref homeState, def).ToMove());
													state.End = homeState.End.Clone();
													state.EndAngles = homeState.EndAngles.Clone();
													state.MoveType = ncMove.MoveType.Rapid;
												}
												else if (move.Repeated)
												{
													// Repeated (canned-cycle) moves expand into several
													// moves; the cycle states are created on demand so
													// ExpandCycle can read and store the modal retract
													// height, depth and reference.
													if (state.Cycle == null)
													{
														state.Cycle = new CycleState();
													}
													if (move.Cycle == null)
													{
														move.Cycle = new CycleState();
													}
													// Expanded on a clone so the program item keeps its
													// unresolved values for later passes over the same
													// items.
													List<MoveCommand> cycleMoves = move.Clone().ExpandCycle(ref state, def);
													foreach (MoveCommand cycleMove in cycleMoves)
													{
														result.Moves.Add(cycleMove.ToMove());
													}
												}
												else
												{
													// Applied on a clone because ApplyState overwrites
													// End, Start and other fields, and the same item is
													// run again when the walk restarts or a sub-program
													// repeats.
													result.Moves.Add(move.Clone().ApplyState(ref state, def).ToMove());
												}
												break;
											case ncMove.MoveType.CircularCW:
											case ncMove.MoveType.CircularCCW:
											case ncMove.MoveType.CircularAPT:
												// Arcs are first resolved against the state, then
												// ComputeArcMove fixes their radius, centre and
												// length, possibly turning them into linear moves.
												result.Moves.Add(move.Clone().ApplyState(ref state, def).ComputeArcMove(def).ToMove());
												break;
										}
										// With a Locked bevel the previous move's end is made
										// Pending and its B angle taken from this move's start
										// direction: a line's direction plus 90°, for a clockwise
										// arc the direction from the centre to its start, for a
										// counter-clockwise arc from its start to the centre. This
										// move's start bevel then copies it. With fewer than two
										// moves, or a move without bevel states, the exception is
										// caught and nothing is patched.
										if (bevelApplied)
										{
											try
											{
												ncMove last = result.Moves.Last();
												ncMove previous = result.Moves[result.Moves.Count - 2];
												previous.BevelEnd.Mode = BevelState.BevelMode.Pending;
												if (last.Type == ncMove.MoveType.Rapid || last.Type == ncMove.MoveType.Linear)
												{
													// For example a line from (0,0) to (0,5) gives
													// atan2(5,0) + π/2 = π.
													previous.BevelEnd.AngleB = Math.Atan2(last.P.Y - last.P0.Y, last.P.X - last.P0.X) + 1.5707963267948966;
												}
												else if (last.Type == ncMove.MoveType.CircularCW)
												{
													previous.BevelEnd.AngleB = Math.Atan2(last.P0.Y - last.C.Y, last.P0.X - last.C.X);
												}
												else if (last.Type == ncMove.MoveType.CircularCCW)
												{
													previous.BevelEnd.AngleB = Math.Atan2(last.C.Y - last.P0.Y, last.C.X - last.P0.X);
												}
												last.BevelStart = previous.BevelEnd.Clone();
											}
											catch
											{
											}
										}
									}
									continue;
								case BlockItem.CommandKind.Home:
									if (item is HomeCommand home)
									{
										switch (home.Action)
										{
											case HomeCommand.HomeAction.SetHome:
												// The home position is set from the current end,
												// taken back to program units and degrees, in which
												// `StartState` and the home moves read it.
												def.HomePosXYZ = new ncCoord(state.End.X / def.ConversionFactorX, state.End.Y / def.ConversionFactorY, state.End.Z / def.ConversionFactorZ);
												def.HomePosABC = new ncCoord(state.EndAngles.X / (def.ConversionFactorA * Math.PI / 180.0), state.EndAngles.Y / (def.ConversionFactorB * Math.PI / 180.0), state.EndAngles.Z / (def.ConversionFactorC * Math.PI / 180.0));
												break;
											case HomeCommand.HomeAction.GoHome:
												{
													state.Line = item.Line;
													state.Block = item.Line;
													// Going home builds a rapid from the current end
													// straight to home without `ApplyState`, so no
													// offsets, scaling or rotation apply, and its
													// length is taken here.
													MoveCommand homeMove = state.Clone();
													homeMove.MoveType = ncMove.MoveType.Rapid;
													homeMove.Start = homeMove.End.Clone();
													homeMove.StartAngles = homeMove.EndAngles.Clone();
													homeMove.End = StartState.HomePosition(def);
													homeMove.EndAngles = StartState.HomeAngles(def);
													homeMove.Length = Math.Sqrt(Math.Pow(homeMove.End.X - homeMove.Start.X, 2.0) + Math.Pow(homeMove.End.Y - homeMove.Start.Y, 2.0) + Math.Pow(homeMove.End.Z - homeMove.Start.Z, 2.0));
													result.Moves.Add(homeMove.ToMove());
													state.End = homeMove.End.Clone();
													state.EndAngles = homeMove.EndAngles.Clone();
													break;
												}
											// Two rapids: first to the via point through
											// ApplyState, so it is converted and offset like a
											// programmed point, with EndPoint as its angles; then
											// straight to home, built like GoHome without offsets.
											case HomeCommand.HomeAction.GoViaPoint:
												{
													state.Line = item.Line;
													state.Block = item.Line;
													// The state itself is cloned as the move, so the
													// move starts with the state's modal settings and
													// copies of its variables.
													MoveCommand viaMove = state.Clone();
													viaMove.MoveType = ncMove.MoveType.Rapid;
													viaMove.Start = viaMove.End.Clone();
													viaMove.StartAngles = viaMove.EndAngles.Clone();
													viaMove.End = new VectorExpression(home.ViaPoint.X, home.ViaPoint.Y, home.ViaPoint.Z);
													viaMove.EndAngles = new VectorExpression(home.EndPoint.X, home.EndPoint.Y, home.EndPoint.Z);
													result.Moves.Add(viaMove.ApplyState(ref state, def).ToMove());
													// Cloned after the via move's ApplyState has moved
													// the state's end, so this rapid starts at the via
													// point.
													MoveCommand returnMove = state.Clone();
													returnMove.MoveType = ncMove.MoveType.Rapid;
													returnMove.Start = returnMove.End.Clone();
													returnMove.StartAngles = returnMove.EndAngles.Clone();
													returnMove.End = StartState.HomePosition(def);
													returnMove.EndAngles = StartState.HomeAngles(def);
													returnMove.Length = Math.Sqrt(Math.Pow(returnMove.End.X - returnMove.Start.X, 2.0) + Math.Pow(returnMove.End.Y - returnMove.Start.Y, 2.0) + Math.Pow(returnMove.End.Z - returnMove.Start.Z, 2.0));
													result.Moves.Add(returnMove.ToMove());
													state.End = returnMove.End.Clone();
													state.EndAngles = returnMove.EndAngles.Clone();
													break;
												}
										}
									}
									continue;
								case BlockItem.CommandKind.FeedSpeed:
									if (item is FeedSpeedCommand feedSpeed)
									{
										// NaN means a value was not given, so the modal value
										// stays; given values are converted with the feed and
										// speed factors.
										feedSpeed.Feed.Resolve(state.Variables);
										feedSpeed.Speed.Resolve(state.Variables);
										if (!double.IsNaN(feedSpeed.Feed.Value))
										{
											state.Feed.Value = feedSpeed.Feed.Value * def.ConversionFactorF;
										}
										if (!double.IsNaN(feedSpeed.Speed.Value))
										{
											state.Speed.Value = feedSpeed.Speed.Value * def.ConversionFactorS;
										}
										// The direction flag forces the sign of the modal feed
										// whether or not a new feed was given; a modal feed of
										// −200 becomes 200 for Positive.
										if (feedSpeed.Direction == FeedSpeedCommand.FeedDirection.Positive && state.Feed.Value < 0.0)
										{
											state.Feed.Value = Math.Abs(state.Feed.Value);
										}
										if (feedSpeed.Direction == FeedSpeedCommand.FeedDirection.Negative && state.Feed.Value > 0.0)
										{
											state.Feed.Value = 0.0 - Math.Abs(state.Feed.Value);
										}
									}
									continue;
								case BlockItem.CommandKind.MaterialNone:
									state.Side = ncMove.MaterialSide.None;
									continue;
								case BlockItem.CommandKind.MaterialLeft:
									state.Side = ncMove.MaterialSide.Left;
									continue;
								case BlockItem.CommandKind.MaterialRight:
									state.Side = ncMove.MaterialSide.Right;
									continue;
								case BlockItem.CommandKind.ToolChange:
									if (item is ToolChangeCommand toolChange)
									{
										state.ToolNumber = toolChange.ToolNumber;
									}
									continue;
								case BlockItem.CommandKind.VariableSet:
									{
										VariableCommand variable = item as VariableCommand;
										if (variable != null)
										{
											// A formula is evaluated now with the current
											// variables; Evaluate gives 0 when evaluation fails,
											// so a failing formula stores 0.
											if (variable.Formula != string.Empty)
											{
												variable.Value = variable.Evaluate(state.Variables);
											}
											// An existing variable of that name is updated in
											// place; otherwise a new unlinked variable is added. A
											// null value leaves the variables unchanged.
											if (variable.Value != null)
											{
												if (state.Variables.Find((ncVar p) => p.Name == variable.VariableName) != null)
												{
													state.Variables.Find((ncVar p) => p.Name == variable.VariableName).Value = variable.Value;
												}
												else
												{
													state.Variables.Add(new ncVar(variable.VariableName, variable.Value, false, ncVar.VarLink.None));
												}
												// Longest names first: EvaluateExpression replaces
												// names by plain text in list order, so a name
												// contained in another, such as A inside AB, must
												// come after it, or replacing it would break the
												// longer name.
												state.Variables = state.Variables.OrderByDescending((ncVar p) => p.Name.Length).ToList();
											}
										}
										continue;
									}
								case BlockItem.CommandKind.WorkArea:
									if (item is ReferenceAreaCommand area)
									{
										// Each given bound is converted to working units and
										// written into the shared Stock; NaN bounds keep the
										// stock's current value.
										if (!double.IsNaN(area.Min.X))
										{
											Stock.Min.X = area.Min.X * def.ConversionFactorX;
										}
										if (!double.IsNaN(area.Min.Y))
										{
											Stock.Min.Y = area.Min.Y * def.ConversionFactorY;
										}
										if (!double.IsNaN(area.Min.Z))
										{
											Stock.Min.Z = area.Min.Z * def.ConversionFactorZ;
										}
										if (!double.IsNaN(area.Max.X))
										{
											Stock.Max.X = area.Max.X * def.ConversionFactorX;
										}
										if (!double.IsNaN(area.Max.Y))
										{
											Stock.Max.Y = area.Max.Y * def.ConversionFactorY;
										}
										if (!double.IsNaN(area.Max.Z))
										{
											Stock.Max.Z = area.Max.Z * def.ConversionFactorZ;
										}
									}
									continue;
								case BlockItem.CommandKind.DepthCut:
									if (item is DepthCutCommand)
									{
										DepthCutCommand depthCut = (DepthCutCommand)item;
										// Resolved against the current variables; a NaN result
										// keeps the modal depth, which later moves copy into
										// DepthCut and DepthCutStart.
										depthCut.Depth.Resolve(state.Variables);
										if (!double.IsNaN(depthCut.Depth.Value))
										{
											state.DepthCut = depthCut.Depth.Value;
										}
									}
									continue;
								case BlockItem.CommandKind.BevelAngle:
									if (item is BevelCommand)
									{
										BevelCommand bevel = (BevelCommand)item;
										// Bevel states are created on demand when a bevel command
										// appears while they are null.
										if (state.BevelStart == null)
										{
											state.BevelStart = new BevelState();
										}
										if (state.BevelEnd == null)
										{
											state.BevelEnd = new BevelState();
										}
										// Angles are converted from program units to radians, so
										// 45 with factor 1 gives 0.785; NaN angles keep the modal
										// ones, and a Default mode keeps the current mode.
										if (!double.IsNaN(bevel.AngleB))
										{
											state.BevelEnd.AngleB = bevel.AngleB * def.ConversionFactorAngle * Math.PI / 180.0;
										}
										if (!double.IsNaN(bevel.AngleA))
										{
											state.BevelEnd.AngleA = bevel.AngleA * def.ConversionFactorAngle * Math.PI / 180.0;
										}
										if (bevel.Mode != BevelState.BevelMode.Default)
										{
											state.BevelEnd.Mode = bevel.Mode;
										}
										// Persistent sets Locked, which SetStart uses to give each
										// following move start angles equal to its end angles, so
										// the bevel stays constant along it.
										state.BevelEnd.Locked = bevel.Persistent;
									}
									continue;
								// The absolute and relative cases only set modal flags read by
								// ResolveEnd, ResolveCenter and ResolveAngles for later moves.
								case BlockItem.CommandKind.XyzAbsolute:
									state.XyzRelative = false;
									continue;
								case BlockItem.CommandKind.IjkAbsolute:
									state.ArcMode = ncMove.ArcType.Absolute;
									continue;
								case BlockItem.CommandKind.AbcAbsolute:
									state.AbcRelative = false;
									continue;
								case BlockItem.CommandKind.XyzRelative:
									state.XyzRelative = true;
									continue;
								case BlockItem.CommandKind.IjkRelative:
									state.ArcMode = ncMove.ArcType.Relative;
									continue;
								case BlockItem.CommandKind.AbcRelative:
									state.AbcRelative = true;
									continue;
								// Changing plane cancels any active rotation, because Angle and
								// Center are applied within the current plane; selecting the
								// current plane again keeps it.
								case BlockItem.CommandKind.PlaneXy:
									if (state.WorkPlane != ncMove.WorkingPlane.XY)
									{
										state.Angle = 0.0;
										state.Center = new VectorExpression(0.0, 0.0, 0.0);
										state.WorkPlane = ncMove.WorkingPlane.XY;
									}
									continue;
								case BlockItem.CommandKind.PlaneXz:
									if (state.WorkPlane != ncMove.WorkingPlane.XZ)
									{
										state.Angle = 0.0;
										state.Center = new VectorExpression(0.0, 0.0, 0.0);
										state.WorkPlane = ncMove.WorkingPlane.XZ;
									}
									continue;
								case BlockItem.CommandKind.PlaneYz:
									if (state.WorkPlane != ncMove.WorkingPlane.YZ)
									{
										state.Angle = 0.0;
										state.Center = new VectorExpression(0.0, 0.0, 0.0);
										state.WorkPlane = ncMove.WorkingPlane.YZ;
									}
									continue;
								case BlockItem.CommandKind.TiltOffset:
									if (item is TiltCommand tilt)
									{
										// Clearing zeroes the reference shift and the reference
										// angles.
										if (tilt.ClearTilt)
										{
											state.ReferenceShift.X = 0.0;
											state.ReferenceShift.Y = 0.0;
											state.ReferenceShift.Z = 0.0;
											state.ReferenceAngles.X = 0.0;
											state.ReferenceAngles.Y = 0.0;
											state.ReferenceAngles.Z = 0.0;
										}
										else
										{
											// Sets the reference shift so that the given tilt
											// coordinates name the current position: shift =
											// current end − tilt × factor. With current X 100 and
											// tilt X 20 the shift is 80, so a later absolute X20
											// with no work offset lands on 100 again. NaN axes
											// keep their shift.
											tilt.TiltVector.ResolveX(state.Variables);
											tilt.TiltVector.ResolveY(state.Variables);
											tilt.TiltVector.ResolveZ(state.Variables);
											if (!double.IsNaN(tilt.TiltVector.X))
											{
												state.ReferenceShift.X = (0.0 - tilt.TiltVector.X) * def.ConversionFactorX + state.End.X;
											}
											if (!double.IsNaN(tilt.TiltVector.Y))
											{
												state.ReferenceShift.Y = (0.0 - tilt.TiltVector.Y) * def.ConversionFactorY + state.End.Y;
											}
											if (!double.IsNaN(tilt.TiltVector.Z))
											{
												state.ReferenceShift.Z = (0.0 - tilt.TiltVector.Z) * def.ConversionFactorZ + state.End.Z;
											}
											// The rotary axes follow the same rule in radians,
											// with the current end angles in place of the
											// position.
											if (!double.IsNaN(tilt.TiltAngles.X))
											{
												state.ReferenceAngles.X = (0.0 - tilt.TiltAngles.X) * def.ConversionFactorA * Math.PI / 180.0 + state.EndAngles.X;
											}
											if (!double.IsNaN(tilt.TiltAngles.Y))
											{
												state.ReferenceAngles.Y = (0.0 - tilt.TiltAngles.Y) * def.ConversionFactorB * Math.PI / 180.0 + state.EndAngles.Y;
											}
											if (!double.IsNaN(tilt.TiltAngles.Z))
											{
												state.ReferenceAngles.Z = (0.0 - tilt.TiltAngles.Z) * def.ConversionFactorC * Math.PI / 180.0 + state.EndAngles.Z;
											}
										}
									}
									continue;
								case BlockItem.CommandKind.OffsetTable:
									// Only OffsetSetCommand items act here. Their values go into
									// table 0, created if the definition has none, which is then
									// made active; the state's offsets are rebuilt as the sum of
									// all active tables, so later absolute moves use them.
									if (item is OffsetSetCommand)
									{
										OffsetSetCommand offsetSet = (OffsetSetCommand)item;
										if (!def.OffsetTables.Any())
										{
											def.OffsetTables = new List<ncOffsetTable>
											{
												new ncOffsetTable(StringTable.Text12())
											};
										}
										offsetSet.XyzOffset.ResolveX(state.Variables);
										offsetSet.XyzOffset.ResolveY(state.Variables);
										offsetSet.XyzOffset.ResolveZ(state.Variables);
										if (!double.IsNaN(offsetSet.XyzOffset.X))
										{
											def.OffsetTables[0].XYZ.X = offsetSet.XyzOffset.X * def.ConversionFactorX;
										}
										if (!double.IsNaN(offsetSet.XyzOffset.Y))
										{
											def.OffsetTables[0].XYZ.Y = offsetSet.XyzOffset.Y * def.ConversionFactorY;
										}
										if (!double.IsNaN(offsetSet.XyzOffset.Z))
										{
											def.OffsetTables[0].XYZ.Z = offsetSet.XyzOffset.Z * def.ConversionFactorZ;
										}
										if (!double.IsNaN(offsetSet.AbcOffset.X))
										{
											def.OffsetTables[0].ABC.X = offsetSet.AbcOffset.X * def.ConversionFactorA * Math.PI / 180.0;
										}
										if (!double.IsNaN(offsetSet.AbcOffset.Y))
										{
											def.OffsetTables[0].ABC.Y = offsetSet.AbcOffset.Y * def.ConversionFactorB * Math.PI / 180.0;
										}
										if (!double.IsNaN(offsetSet.AbcOffset.Z))
										{
											def.OffsetTables[0].ABC.Z = offsetSet.AbcOffset.Z * def.ConversionFactorC * Math.PI / 180.0;
										}
										def.OffsetTables[0].Active = true;
										state.Offset = new VectorExpression(0.0, 0.0, 0.0);
										state.OffsetAngles = new VectorExpression(0.0, 0.0, 0.0);
										for (int table = 0; table < def.OffsetTables.Count; table++)
										{
											if (def.OffsetTables[table].Active)
											{
												state.Offset.X += def.OffsetTables[table].XYZ.X;
												state.Offset.Y += def.OffsetTables[table].XYZ.Y;
												state.Offset.Z += def.OffsetTables[table].XYZ.Z;
												state.OffsetAngles.X += def.OffsetTables[table].ABC.X;
												state.OffsetAngles.Y += def.OffsetTables[table].ABC.Y;
												state.OffsetAngles.Z += def.OffsetTables[table].ABC.Z;
											}
										}
									}
									continue;
								case BlockItem.CommandKind.OffsetSelect:
									{
										if (!(item is OffsetSelectCommand))
										{
											continue;
										}
										OffsetSelectCommand offsetSelect = (OffsetSelectCommand)item;
										// Index 0 and indexes beyond the tables are ignored. Every
										// table except table 0 is switched off and the chosen one
										// on, so table 0 keeps its state and adds in if active:
										// table 0 X 10 active plus table 2 X 5 give an offset of
										// 15.
										if (offsetSelect.Index > 0 && offsetSelect.Index < def.OffsetTables.Count)
										{
											for (int other = 1; other < def.OffsetTables.Count; other++)
											{
												def.OffsetTables[other].Active = false;
											}
											def.OffsetTables[offsetSelect.Index].Active = true;
											state.Offset = new VectorExpression(0.0, 0.0, 0.0);
											state.OffsetAngles = new VectorExpression(0.0, 0.0, 0.0);
											for (int active = 0; active < def.OffsetTables.Count; active++)
											{
												if (def.OffsetTables[active].Active)
												{
													state.Offset.X += def.OffsetTables[active].XYZ.X;
													state.Offset.Y += def.OffsetTables[active].XYZ.Y;
													state.Offset.Z += def.OffsetTables[active].XYZ.Z;
													state.OffsetAngles.X += def.OffsetTables[active].ABC.X;
													state.OffsetAngles.Y += def.OffsetTables[active].ABC.Y;
													state.OffsetAngles.Z += def.OffsetTables[active].ABC.Z;
												}
											}
										}
										continue;
									}
								case BlockItem.CommandKind.Scale:
									if (item is ScaleCommand)
									{
										ScaleCommand scale = (ScaleCommand)item;
										// Origin and factors are resolved; the pivot is the
										// converted origin plus reference shift and offset, in the
										// same working units as the points ResolveEnd scales. The
										// factors are used unconverted.
										scale.Origin.ResolveX(state.Variables);
										scale.Origin.ResolveY(state.Variables);
										scale.Origin.ResolveZ(state.Variables);
										scale.Scale.ResolveX(state.Variables);
										scale.Scale.ResolveY(state.Variables);
										scale.Scale.ResolveZ(state.Variables);
										// Scale is null until the first scale command; ResolveEnd
										// and ResolveCenter skip scaling while it is null.
										if (state.Scale == null)
										{
											state.Scale = new VectorExpression(1.0, 1.0, 1.0);
											state.Pivot = new VectorExpression(0.0, 0.0, 0.0);
										}
										state.Pivot.X = scale.Origin.X * def.ConversionFactorX + state.ReferenceShift.X + state.Offset.X;
										state.Pivot.Y = scale.Origin.Y * def.ConversionFactorY + state.ReferenceShift.Y + state.Offset.Y;
										state.Pivot.Z = scale.Origin.Z * def.ConversionFactorZ + state.ReferenceShift.Z + state.Offset.Z;
										state.Scale = scale.Scale.Clone();
									}
									continue;
								case BlockItem.CommandKind.Rotation:
									if (item is RotationCommand rotation)
									{
										// The centre gets the same conversion and shifts as a
										// programmed point and the angle becomes radians through
										// the angle factor. ResolveEnd, ResolveCenter and
										// StoreState rotate about this centre within the current
										// plane.
										rotation.Center.ResolveX(state.Variables);
										rotation.Center.ResolveY(state.Variables);
										rotation.Center.ResolveZ(state.Variables);
										rotation.Angle.Resolve(state.Variables);
										state.Center.X = rotation.Center.X * def.ConversionFactorX + state.ReferenceShift.X + state.Offset.X;
										state.Center.Y = rotation.Center.Y * def.ConversionFactorY + state.ReferenceShift.Y + state.Offset.Y;
										state.Center.Z = rotation.Center.Z * def.ConversionFactorZ + state.ReferenceShift.Z + state.Offset.Z;
										state.Angle = rotation.Angle.Value * def.ConversionFactorAngle * Math.PI / 180.0;
									}
									continue;
								case BlockItem.CommandKind.CycleReset:
									// Clears the modal type, so a following move without its own
									// type produces no move until a type is given, and marks the
									// state as not repeating.
									state.MoveType = ncMove.MoveType.Undefined;
									state.Repeated = false;
									continue;
								case BlockItem.CommandKind.CycleStartMode:
									// Sets the mode ExpandCycle falls back to when a cycle move
									// has none: Start ends each repetition with a retract to the
									// retract height, Repeat with a rapid to the depth value.
									if (state.Cycle == null)
									{
										state.Cycle = new CycleState();
									}
									state.Cycle.Mode = CycleState.CycleMode.Start;
									continue;
								case BlockItem.CommandKind.CycleEndMode:
									if (state.Cycle == null)
									{
										state.Cycle = new CycleState();
									}
									state.Cycle.Mode = CycleState.CycleMode.Repeat;
									continue;
								case BlockItem.CommandKind.NamedSubProgram:
									{
										NamedSubProgramCommand named = (item as NamedSubProgramCommand);
										if (named == null)
										{
											continue;
										}
										// Looks among this block's direct children for blocks of
										// that name; each match runs once with the same children
										// visible and the live state, and its moves are appended
										// here.
										foreach (Tree<ProgramBlock> namedChild in Blocks.GetChildren())
										{
											if (namedChild.GetValue().Name != named.Name)
											{
												continue;
											}
											MoveBuilder namedBuilder = new MoveBuilder();
											namedBuilder.Stock = Stock;
											namedBuilder.Blocks.SetChildren(Blocks.GetChildren());
											namedBuilder.Blocks.SetValue(namedChild.GetValue());
											MoveBuilder namedResult = namedBuilder.ProcessBlocks(def, ref state);
											if (!double.IsNaN(named.Angle))
											{
												// The angle is converted into a local, so the command
												// keeps its value for the next run.
												double targetAngle = named.Angle * def.ConversionFactorA * Math.PI / 180.0;
												// Spreads the bevel A angle over the sub-program by
												// cumulative length, from the first move's start
												// angle to the target. Start 0, target 30° and
												// lengths 10, 20, 30 give end angles of 5°, 15° and
												// 30° (in radians). It relies on each move carrying
												// bevel states, which ToMove copies only when
												// BevelEnd is set.
												bool first = true;
												double startAngle = 0.0;
												double totalLength = 0.0;
												foreach (ncMove subMove in namedResult.Moves)
												{
													if (first)
													{
														startAngle = subMove.BevelStart.AngleA;
														first = false;
													}
													totalLength += subMove.Length;
												}
												double runningLength = 0.0;
												double previousAngle = startAngle;
												foreach (ncMove bevelMove in namedResult.Moves)
												{
													runningLength += bevelMove.Length;
													bevelMove.BevelStart.AngleA = previousAngle;
													bevelMove.BevelEnd.AngleA = startAngle + runningLength / totalLength * (targetAngle - startAngle);
													previousAngle = bevelMove.BevelEnd.AngleA;
												}
												// The state continues from the last spread angle, so
												// following moves start there.
												state.BevelEnd.AngleA = previousAngle;
												state.BevelStart.AngleA = previousAngle;
											}
											result.Moves.AddRange(namedResult.Moves);
											// A program end inside the sub-program leaves StopAt
											// at int.MaxValue. Restarting with it set makes the
											// next pass skip items looking for that block number,
											// so the rest of this level is not run unless an item
											// carries it.
											if (machineState.StopAt == int.MaxValue)
											{
												restart = true;
											}
										}
										continue;
									}
								case BlockItem.CommandKind.Loop:
									if (item is LoopCommand loop)
									{
										// Jump to a block number: the resolved count is the target
										// block, and the walk restarts from the first item,
										// skipping until that block. LoopCount, shared by all
										// builders in the run, caps the jumps at MaxLoops; past it
										// the command is ignored and the walk goes on.
										if (machineState.LoopCount < machineState.MaxLoops)
										{
											machineState.LoopCount++;
											loop.Count.Resolve(state.Variables);
											machineState.StopAt = (int)loop.Count.Value;
											restart = true;
										}
									}
									continue;
								case BlockItem.CommandKind.Comment:
									continue;
								case BlockItem.CommandKind.ProgramSwitch:
									if (item is ProgramCallCommand programCall)
									{
										// The walk restarts from the top and skips to the comment
										// whose text equals Target.
										machineState.CurrentMarker = programCall.Target;
										restart = true;
									}
									continue;
								case BlockItem.CommandKind.ProgramEnd:
									// Marks the end for every enclosing walk, which see StopAt at
									// int.MaxValue after their nested call, and reports
									// completion.
									machineState.StopAt = int.MaxValue;
									progressHandler?.Invoke(this, new ProgressEventArgs(100));
									return result;
								case BlockItem.CommandKind.SubProgramCall:
									if (item is SubProgramCallCommand subCall)
									{
										// Matches direct children by name, and each match runs.
										// The repeat count is resolved from the variables and the
										// loop runs while repeat < count, so a count below 1 or
										// NaN runs nothing and 2.5 runs three times.
										foreach (Tree<ProgramBlock> subChild in Blocks.GetChildren())
										{
											if (subChild.GetValue().Name != subCall.Name)
											{
												continue;
											}
											subCall.RepeatCount.Resolve(state.Variables);
											for (int repeat = 0; repeat < subCall.RepeatCount.Value; repeat++)
											{
												MoveBuilder subBuilder = new MoveBuilder();
												subBuilder.Stock = Stock;
												// In Nested mode the sub-program sees only its own
												// children as callable blocks; otherwise it sees the
												// caller's children, so sub-programs at one level
												// can call each other.
												if (def.SubManagment == ncMachineDef.SubPgmManagment.Nested)
												{
													subBuilder.Blocks.SetChildren(subChild.GetChildren());
												}
												else
												{
													subBuilder.Blocks.SetChildren(Blocks.GetChildren());
												}
												subBuilder.Blocks.SetValue(subChild.GetValue());
												MoveBuilder subResult = subBuilder.ProcessBlocks(def, ref state);
												result.Moves.AddRange(subResult.Moves);
												// A program end inside stops this level by the same
												// restart as for named sub-programs.
												if (machineState.StopAt == int.MaxValue)
												{
													restart = true;
												}
											}
										}
									}
									continue;
								case BlockItem.CommandKind.ConditionalJump:
									{
										bool searching = true;
										if (!(item is ConditionCommand condition))
										{
											continue;
										}
										switch (condition.ConditionType)
										{
											case ConditionCommand.ConditionKind.ForEachLabel:
												{
													// Labels are tried in order, each with the
													// expression at the same index. The first whose
													// block exists among all descendants and whose
													// condition holds has its items run as a branch, and
													// later labels are not tried. The branch keeps this
													// level's name and children, so it can call the same
													// sub-programs.
													for (int label = 0; label < condition.Labels.Count && !restart; label++)
													{
														if (!searching)
														{
															continue;
														}
														foreach (Tree<ProgramBlock> labelTarget in Blocks.GetDescendants())
														{
															if (labelTarget.GetValue().Name == condition.Labels[label])
															{
																if (condition.EvaluateCondition(condition.Expressions[label], state.Variables))
																{
																	searching = false;
																}
																if (!searching)
																{
																	MoveBuilder branch = new MoveBuilder();
																	branch.Stock = Stock;
																	branch.Blocks.SetChildren(Blocks.GetChildren());
																	branch.Blocks.GetValue().Items = labelTarget.GetValue().Items;
																	branch.Blocks.GetValue().Name = Blocks.GetValue().Name;
																	MoveBuilder branchResult = branch.ProcessBlocks(def, ref state);
																	result.Moves.AddRange(branchResult.Moves);
																	// A jump, program switch or program end set inside
																	// the branch must be handled at this level, so the
																	// walk restarts and skips to its target.
																	if (machineState.StopAt > 0)
																	{
																		restart = true;
																		break;
																	}
																	if (machineState.CurrentMarker != StringTable.Text0())
																	{
																		restart = true;
																		break;
																	}
																}
															}
														}
													}
													continue;
												}
											case ConditionCommand.ConditionKind.WhileTrue:
												{
													// Uses only the first label and expression; with
													// either list empty the command does nothing.
													if (!condition.Labels.Any() || !condition.Expressions.Any())
													{
														continue;
													}
													foreach (Tree<ProgramBlock> loopTarget in Blocks.GetDescendants())
													{
														if (loopTarget.GetValue().Name != condition.Labels[0])
														{
															continue;
														}
														// Runs the label's block as a branch while the
														// condition holds, counting each pass in the shared
														// LoopCount, so a condition that stays true stops at
														// MaxLoops for the whole run.
														while (condition.EvaluateCondition(condition.Expressions[0], state.Variables) && machineState.LoopCount < machineState.MaxLoops)
														{
															MoveBuilder loopBranch = new MoveBuilder();
															loopBranch.Stock = Stock;
															loopBranch.Blocks.SetChildren(Blocks.GetChildren());
															loopBranch.Blocks.GetValue().Items = loopTarget.GetValue().Items;
															loopBranch.Blocks.GetValue().Name = Blocks.GetValue().Name;
															MoveBuilder loopResult = loopBranch.ProcessBlocks(def, ref state);
															result.Moves.AddRange(loopResult.Moves);
															if (machineState.StopAt > 0)
															{
																restart = true;
																break;
															}
															if (machineState.CurrentMarker != StringTable.Text0())
															{
																restart = true;
																break;
															}
															machineState.LoopCount++;
														}
														if (restart)
														{
															break;
														}
													}
													continue;
												}
										}
										continue;
									}
							}
						}
					}
				}
				while (restart);
				// A walk that reaches the end of its items also reports 100.
				progressHandler?.Invoke(this, new ProgressEventArgs(100));
				return result;
			}
		}

		/// <summary>
		/// A named node value in the program tree: ProcessBlocks walks its items in order, and
		/// sub-program calls and condition labels match its Name.
		/// </summary>
		internal class ProgramBlock
		{
			internal string Name;
			internal List<BlockItem> Items;
			internal ProgramBlock()
			{
				Name = StringTable.Text291();
				Items = new List<BlockItem>();
			}
		}

		/// <summary>
		/// Bevel angles in radians for one end of a move, NaN while unset. Mode drives ApplyBevel
		/// and the Locked-to-Applied handshake in ProcessBlocks; the Locked flag keeps a move's
		/// start angles equal to its end angles.
		/// </summary>
		internal class BevelState
		{
			internal enum BevelMode
			{
				Default,
				Pending,
				Tangent,
				Override,
				Locked,
				Applied
			}

			internal double AngleA;
			internal double AngleB;
			internal BevelMode Mode;
			internal bool Locked;

			internal BevelState()
			{
				AngleA = double.NaN;
				AngleB = double.NaN;
				Mode = BevelMode.Default;
				Locked = false;
			}

			internal BevelState Clone()
			{
				// All fields are values, so the memberwise copy is independent of the original.
				return (BevelState)MemberwiseClone();
			}
		}

		/// <summary>
		/// Modal canned-cycle parameters: the retract height in working units (taken from a
		/// position), the depth and reference values, the mode that decides the final rapid of each
		/// repetition, and Increment, which ExpandCycle uses as the repetition count (1 by
		/// default).
		/// </summary>
		internal class CycleState
		{
			internal enum CycleMode
			{
				None,
				Start,
				Repeat
			}

			internal CycleMode Mode;
			internal ValueExpression Depth;
			internal double RetractHeight;
			internal double Reference;
			internal ValueExpression Increment;

			internal CycleState()
			{
				Depth = new ValueExpression();
				Mode = CycleMode.None;
				RetractHeight = double.NaN;
				Reference = double.NaN;
				Increment = new ValueExpression(1.0);
			}

			/// <summary>
			/// The expressions are copied into new objects so resolving on a clone does not change
			/// the original.
			/// </summary>
			internal CycleState Clone()
			{
				CycleState clone = (CycleState)MemberwiseClone();
				clone.Depth = new ValueExpression(Depth.Value, Depth.Source);
				clone.Increment = new ValueExpression(Increment.Value, Increment.Source);
				return clone;
			}
		}

		/// <summary>
		/// Base of every program item. ProcessBlocks switches on Kind and, for most kinds, then
		/// checks the concrete type, so an item whose Kind and class disagree does nothing. Block
		/// is the number Loop jumps compare with StopAt; Line is carried into the moves.
		/// </summary>
		internal class BlockItem
		{
			internal enum CommandKind
			{
				None,
				Move,
				Home,
				FeedSpeed,
				XyzAbsolute,
				IjkAbsolute,
				AbcAbsolute,
				XyzRelative,
				IjkRelative,
				AbcRelative,
				PlaneXy,
				PlaneXz,
				PlaneYz,
				WorkArea,
				DepthCut,
				TiltOffset,
				OffsetTable,
				OffsetSelect,
				ReferenceArea,
				Scale,
				Rotation,
				MaterialNone,
				MaterialLeft,
				MaterialRight,
				SubProgramCall,
				ProgramCall,
				Condition,
				ProgramEnd,
				Loop,
				Comment,
				ProgramSwitch,
				ConditionalJump,
				ToolChange,
				ToolOffset,
				BevelAngle,
				VariableSet,
				NamedSubProgram,
				CycleEndMode,
				CycleStartMode,
				CycleReset
			}

			internal CommandKind Kind;
			internal int Line;
			internal int Block;
			internal bool Active;
			internal bool Marked;

			internal BlockItem()
			{
				Kind = CommandKind.None;
				Line = 0;
				Block = 0;
				Active = false;
				Marked = false;
			}

			internal BlockItem(int line, int block, CommandKind kind)
			{
				Kind = kind;
				Line = line;
				Block = block;
				Active = false;
				Marked = false;
			}
		}

		/// <summary>
		/// The live modal state of the walk. Deriving from MoveCommand lets it hold the previous
		/// end, feed, modes and variables, and be cloned straight into a move (GoHome, GoViaPoint,
		/// empty programs). Its extra fields hold the transforms: reference shift and work offsets
		/// added to absolute points, scaling about Pivot, and rotation by Angle about Center within
		/// the current plane.
		/// </summary>
		internal class StartState : MoveCommand
		{
			internal VectorExpression Scale;
			internal VectorExpression Pivot;
			internal VectorExpression ReferenceShift = new VectorExpression();
			internal VectorExpression ReferenceAngles = new VectorExpression();
			internal VectorExpression Offset = new VectorExpression();
			internal VectorExpression OffsetAngles = new VectorExpression();
			internal double Angle = 0.0;
			internal VectorExpression Center = new VectorExpression(0.0, 0.0, 0.0);

			/// <summary>
			/// Starts as a rapid at the machine home, with feed, depth, coordinate modes and plane
			/// from the definition.
			/// </summary>
			internal StartState(ncMachineDef def)
			{
				MoveType = ncMove.MoveType.Rapid;
				KinMode = def.Mode;
				KinDefinition = def.CoordDef;
				Active = true;
				End = HomePosition(def);
				EndAngles = HomeAngles(def);
				Speed = new ValueExpression(0.0);
				Feed = new ValueExpression(def.DefaultFeedRate);
				DepthCut = def.DepthCut;
				DepthCutStart = def.DepthCut;
				ModeSelector = new ValueExpression(0.0);
				// The reference shift and the sum of all active offset tables are taken as stored,
				// without the unit conversion applied to programmed values.
				if (def.ReferenceShift.Active)
				{
					ReferenceShift = new VectorExpression(def.ReferenceShift.XYZ.X, def.ReferenceShift.XYZ.Y, def.ReferenceShift.XYZ.Z);
					ReferenceAngles = new VectorExpression(def.ReferenceShift.ABC.X, def.ReferenceShift.ABC.Y, def.ReferenceShift.ABC.Z);
				}
				else
				{
					ReferenceShift = new VectorExpression(0.0, 0.0, 0.0);
					ReferenceAngles = new VectorExpression(0.0, 0.0, 0.0);
				}
				Offset = new VectorExpression(0.0, 0.0, 0.0);
				OffsetAngles = new VectorExpression(0.0, 0.0, 0.0);
				for (int i = 0; i < def.OffsetTables.Count; i++)
				{
					if (def.OffsetTables[i].Active)
					{
						Offset.X += def.OffsetTables[i].XYZ.Clone().X;
						Offset.Y += def.OffsetTables[i].XYZ.Clone().Y;
						Offset.Z += def.OffsetTables[i].XYZ.Clone().Z;
						OffsetAngles.X += def.OffsetTables[i].ABC.Clone().X;
						OffsetAngles.Y += def.OffsetTables[i].ABC.Clone().Y;
						OffsetAngles.Z += def.OffsetTables[i].ABC.Clone().Z;
					}
				}
				Start = End.Clone();
				StartAngles = EndAngles.Clone();
				Angle = 0.0;
				Center = new VectorExpression(0.0, 0.0, 0.0);
				XyzRelative = def.XYZRelative;
				ArcMode = def.IJKType;
				AbcRelative = def.ABCRelative;
				// Definition variables are copied in; a later one with an existing name overwrites
				// the value, so each name appears once.
				foreach (ncVar variable in def.Vars)
				{
					if (Variables.Find((ncVar p) => p.Name == variable.Name) != null)
					{
						Variables.Find((ncVar p) => p.Name == variable.Name).Value = variable.Clone().Value;
					}
					else
					{
						Variables.Add(variable.Clone());
					}
				}
				WorkPlane = def.DefaultWorkPlane;
				ToolNumber = 0;
				// Only bevel mode starts with bevel states, Pending at the definition's angle
				// offsets; in other modes they stay null until a BevelAngle command creates them.
				if (KinMode == ncMove.KinMode.Bevel)
				{
					BevelStart = new BevelState();
					BevelStart.AngleA = def.BevelAngleAOffset * Math.PI / 180.0;
					BevelStart.AngleB = def.BevelAngleBOffset * Math.PI / 180.0;
					BevelStart.Mode = BevelState.BevelMode.Pending;
					BevelEnd = new BevelState();
					BevelEnd.AngleA = def.BevelAngleAOffset * Math.PI / 180.0;
					BevelEnd.AngleB = def.BevelAngleBOffset * Math.PI / 180.0;
					BevelEnd.Mode = BevelState.BevelMode.Pending;
				}
			}

			/// <summary>
			/// The machine home in working units, as the start and the home moves take it.
			/// </summary>
			internal static VectorExpression HomePosition(ncMachineDef def)
			{
				return new VectorExpression(def.HomePosXYZ.X * def.ConversionFactorX, def.HomePosXYZ.Y * def.ConversionFactorY, def.HomePosXYZ.Z * def.ConversionFactorZ);
			}

			/// <summary>
			/// The machine home's angles in radians.
			/// </summary>
			internal static VectorExpression HomeAngles(ncMachineDef def)
			{
				return new VectorExpression(def.HomePosABC.X * def.ConversionFactorA * Math.PI / 180.0, def.HomePosABC.Y * def.ConversionFactorB * Math.PI / 180.0, def.HomePosABC.Z * def.ConversionFactorC * Math.PI / 180.0);
			}

			/// <summary>
			/// Deep-copies positions, expressions, offsets, scaling and variables, so a clone used
			/// as a home move, cycle step or probe can change without moving the live state.
			/// Center, Cycle and CustomPlane stay shared with the original.
			/// </summary>
			internal new StartState Clone()
			{
				StartState clone = (StartState)MemberwiseClone();
				clone.End = End.Clone();
				clone.EndAngles = EndAngles.Clone();
				clone.ArcCenter = ArcCenter.Clone();
				clone.Radius = new ValueExpression(Radius.Value, Radius.Source);
				clone.Feed = new ValueExpression(Feed.Value, Feed.Source);
				clone.Speed = new ValueExpression(Speed.Value, Speed.Source);
				clone.ReferenceShift = ReferenceShift.Clone();
				clone.ReferenceAngles = ReferenceAngles.Clone();
				clone.Offset = Offset.Clone();
				clone.OffsetAngles = OffsetAngles.Clone();
				clone.Start = Start.Clone();
				clone.StartAngles = StartAngles.Clone();
				// Scale and Pivot exist only after a scale command.
				if (clone.Scale != null)
				{
					clone.Scale = Scale.Clone();
				}
				if (clone.Pivot != null)
				{
					clone.Pivot = Pivot.Clone();
				}
				if (clone.ModeSelector != null)
				{
					clone.ModeSelector = new ValueExpression(ModeSelector.Value, ModeSelector.Source);
				}
				if (BevelEnd != null)
				{
					clone.BevelStart = BevelStart.Clone();
					clone.BevelEnd = BevelEnd.Clone();
				}
				clone.Variables = new List<ncVar>();
				foreach (ncVar variable in Variables)
				{
					clone.Variables.Add(variable.Clone());
				}
				return clone;
			}
		}

		/// <summary>
		/// One programmed move and the base of StartState. Parsed values arrive in program units
		/// with NaN for axes not given; ApplyState turns them into working units and radians using
		/// the modal state, and ToMove copies the result into an ncMove.
		/// </summary>
		internal class MoveCommand : BlockItem
		{
			internal ncMove.MoveType MoveType = ncMove.MoveType.Undefined;
			internal VectorExpression End = new VectorExpression();
			internal VectorExpression EndAngles = new VectorExpression();
			internal VectorExpression ArcCenter = new VectorExpression();
			internal ValueExpression Radius = new ValueExpression();
			internal VectorExpression Start = new VectorExpression();
			internal VectorExpression StartAngles = new VectorExpression();
			internal ValueExpression Feed = new ValueExpression();
			internal ValueExpression Speed = new ValueExpression();
			internal double Length = 0.0;
			internal List<ncVar> Variables = new List<ncVar>();
			internal ncMove.WorkingPlane WorkPlane = ncMove.WorkingPlane.XY;
			internal int ToolNumber = 0;
			internal ncMove.ArcType ArcMode = ncMove.ArcType.Absolute;
			internal bool XyzRelative = false;
			internal bool AbcRelative = false;
			internal ValueExpression ModeSelector;
			internal ncMove.KinMode KinMode;
			internal ncMove.KinDefinition KinDefinition;
			internal VectorExpression CustomPlane;
			internal BevelState BevelStart;
			internal BevelState BevelEnd;
			internal ncMove.MaterialSide Side = ncMove.MaterialSide.None;
			internal bool ReturnToHome = false;
			internal double DepthCut = 0.0;
			internal double DepthCutStart = 0.0;
			internal bool Repeated = false;
			internal CycleState Cycle;

			internal MoveCommand()
			{
			}

			internal MoveCommand(int line, int block)
			{
				Kind = BlockItem.CommandKind.Move;
				Active = true;
				Line = line;
				Block = block;
				MoveType = ncMove.MoveType.Undefined;
			}

			internal MoveCommand(int line, int block, ncMove.MoveType type, bool repeated = false)
			{
				Line = line;
				Block = block;
				Kind = BlockItem.CommandKind.Move;
				Active = true;
				MoveType = type;
				Repeated = repeated;
			}

			/// <summary>
			/// Deep copy including the cycle state and variables; CustomPlane stays shared.
			/// </summary>
			internal MoveCommand Clone()
			{
				MoveCommand clone = (MoveCommand)MemberwiseClone();
				clone.End = End.Clone();
				clone.EndAngles = EndAngles.Clone();
				clone.ArcCenter = ArcCenter.Clone();
				clone.Radius = new ValueExpression(Radius.Value, Radius.Source);
				clone.Feed = new ValueExpression(Feed.Value, Feed.Source);
				clone.Speed = new ValueExpression(Speed.Value, Speed.Source);
				clone.Start = Start.Clone();
				clone.StartAngles = StartAngles.Clone();
				if (clone.ModeSelector != null)
				{
					clone.ModeSelector = new ValueExpression(ModeSelector.Value, ModeSelector.Source);
				}
				if (BevelEnd != null)
				{
					clone.BevelStart = BevelStart.Clone();
					clone.BevelEnd = BevelEnd.Clone();
				}
				if (Cycle != null)
				{
					clone.Cycle = Cycle.Clone();
				}
				clone.Variables = new List<ncVar>();
				foreach (ncVar variable in Variables)
				{
					clone.Variables.Add(variable.Clone());
				}
				return clone;
			}

			/// <summary>
			/// Copies the resolved move into a new ncMove, with coordinates in new ncCoord values,
			/// bevel states only when BevelEnd is set, and a snapshot of the variables.
			/// </summary>
			internal ncMove ToMove()
			{
				ncMove move = new ncMove();
				move.Line = Line;
				move.Block = Block;
				move.Type = MoveType;
				move.Mode = KinMode;
				move.KinDef = KinDefinition;
				move.P = new ncCoord(End.X, End.Y, End.Z);
				move.A = new ncCoord(EndAngles.X, EndAngles.Y, EndAngles.Z);
				move.C = new ncCoord(ArcCenter.X, ArcCenter.Y, ArcCenter.Z);
				move.R = Radius.Value;
				move.F = Feed.Value;
				move.S = Speed.Value;
				move.Dcut = DepthCut;
				move.Dcut0 = DepthCutStart;
				move.P0 = new ncCoord(Start.X, Start.Y, Start.Z);
				move.A0 = new ncCoord(StartAngles.X, StartAngles.Y, StartAngles.Z);
				move.Length = Length;
				move.WorkPlane = WorkPlane;
				move.ToolNb = ToolNumber;
				if (CustomPlane != null)
				{
					move.CustomPlane = new ncCoord(CustomPlane.X, CustomPlane.Y, CustomPlane.Z);
				}
				else
				{
					move.CustomPlane = null;
				}
				if (BevelEnd != null)
				{
					move.BevelStart = BevelStart.Clone();
					move.BevelEnd = BevelEnd.Clone();
				}
				else
				{
					move.BevelStart = null;
					move.BevelEnd = null;
				}
				move.MatSide = Side;
				move.Vars = new List<ncVar>();
				foreach (ncVar variable in Variables)
				{
					move.Vars.Add(variable.Clone());
				}
				return move;
			}

			/// <summary>
			/// Resolves this move against the modal state and advances the state to its end. The
			/// order matters: CopyState supplies the variables ResolveExpressions needs, ends and
			/// angles must be final before arc centres and bevel directions are worked out, and
			/// SetStart must read the previous end before StoreState replaces it. It changes this
			/// object and returns a clone of it.
			/// </summary>
			internal MoveCommand ApplyState(ref StartState state, ncMachineDef def)
			{
				KinMode = state.KinMode;
				KinDefinition = state.KinDefinition;
				CopyState(ref state, def);
				ResolveExpressions(state, def);
				ResolveEnd(state, def);
				ResolveAngles(state, def);
				// Arcs are read according to the definition's IJK type; the remaining types go
				// through ResolveCenter with the modal arc mode, which DetectArcMode may change
				// first.
				if (MoveType == ncMove.MoveType.CircularCCW || MoveType == ncMove.MoveType.CircularCW)
				{
					switch (def.IJKType)
					{
						case ncMove.ArcType.ThreePoints:
							ArcFromThreePoints(state, def);
							break;
						case ncMove.ArcType.CenterAngle:
							ArcFromCenterAngle(state, def);
							break;
						case ncMove.ArcType.TargetAngle:
							ArcFromTargetAngle(state, def);
							break;
						case ncMove.ArcType.RelativetoEnd:
							ResolveCenter(state, def);
							break;
						default:
							if (def.IJKModeAutoDetect)
							{
								DetectArcMode(ref state, def);
							}
							ResolveCenter(state, def);
							break;
					}
				}
				// Bevel-mode moves get bevel states if they have none; in other modes they are
				// dropped after StoreState, so ToMove emits none.
				if (KinMode == ncMove.KinMode.Bevel)
				{
					if (BevelEnd == null)
					{
						BevelStart = new BevelState();
						BevelEnd = new BevelState();
					}
					ApplyBevel(ref state, def);
				}
				SetStart(ref state);
				StoreState(ref state, def);
				if (KinMode != ncMove.KinMode.Bevel)
				{
					BevelEnd = null;
					BevelStart = null;
				}
				// Linked variables take this move's end position.
				UpdateVariables(state);
				return Clone();
			}

			/// <summary>
			/// Sets each linked variable from the end position: X, Y and Z links give working
			/// coordinates, the work links subtract offset and reference shift, so end X 110 with
			/// offset 10 and no shift gives Xwork 100. Unlinked variables are left alone. It serves
			/// both moves and the state itself.
			/// </summary>
			internal void UpdateVariables(StartState state)
			{
				foreach (ncVar variable in Variables)
				{
					switch (variable.Link)
					{
						case ncVar.VarLink.X:
							variable.Value = End.X;
							break;
						case ncVar.VarLink.Y:
							variable.Value = End.Y;
							break;
						case ncVar.VarLink.Z:
							variable.Value = End.Z;
							break;
						case ncVar.VarLink.Xwork:
							variable.Value = End.X - state.Offset.X - state.ReferenceShift.X;
							break;
						case ncVar.VarLink.Ywork:
							variable.Value = End.Y - state.Offset.Y - state.ReferenceShift.Y;
							break;
						case ncVar.VarLink.Zwork:
							variable.Value = End.Z - state.Offset.Z - state.ReferenceShift.Z;
							break;
					}
				}
			}

			/// <summary>
			/// Finishes a resolved arc: it fixes radius, centre and length in the current plane, or
			/// turns the move into a straight line when the data do not describe an arc. With no
			/// radius the given centre is checked; with a radius the centre is computed from it. It
			/// returns a clone.
			/// </summary>
			internal MoveCommand ComputeArcMove(ncMachineDef def)
			{
				bool isArc = false;
				double chord = 0.0;
				double startRadius = 0.0;
				double endRadius = 0.0;
				double endAngle = 0.0;
				double tolerance;
				// Clockwise branch; the counter-clockwise branch below follows the same steps with
				// the candidate centres placed on the mirrored side.
				if (MoveType == ncMove.MoveType.CircularCW)
				{
					if (WorkPlane == ncMove.WorkingPlane.YZ)
					{
						chord = Math.Sqrt(Math.Pow(End.Y - Start.Y, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
						startRadius = Math.Sqrt(Math.Pow(ArcCenter.Y - Start.Y, 2.0) + Math.Pow(ArcCenter.Z - Start.Z, 2.0));
						endRadius = Math.Sqrt(Math.Pow(End.Y - ArcCenter.Y, 2.0) + Math.Pow(End.Z - ArcCenter.Z, 2.0));
						// The centre's coordinate normal to the plane takes the end's value.
						ArcCenter.X = End.X;
					}
					else if (WorkPlane == ncMove.WorkingPlane.XZ)
					{
						chord = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
						startRadius = Math.Sqrt(Math.Pow(ArcCenter.X - Start.X, 2.0) + Math.Pow(ArcCenter.Z - Start.Z, 2.0));
						endRadius = Math.Sqrt(Math.Pow(End.X - ArcCenter.X, 2.0) + Math.Pow(End.Z - ArcCenter.Z, 2.0));
						ArcCenter.Y = End.Y;
					}
					else if (WorkPlane == ncMove.WorkingPlane.XY)
					{
						chord = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Y - Start.Y, 2.0));
						startRadius = Math.Sqrt(Math.Pow(ArcCenter.X - Start.X, 2.0) + Math.Pow(ArcCenter.Y - Start.Y, 2.0));
						endRadius = Math.Sqrt(Math.Pow(End.X - ArcCenter.X, 2.0) + Math.Pow(End.Y - ArcCenter.Y, 2.0));
						ArcCenter.Z = End.Z;
					}
					// Centre given: the arc is accepted when start and end radii agree within 1%
					// of the larger and the diameter covers the chord. Centre (0,0), start (10,0),
					// end (0,10.05) give radii 10 and 10.05 and a tolerance of 0.1005, so radius
					// 10.
					if (double.IsNaN(Radius.Value))
					{
						tolerance = Math.Max(startRadius, endRadius) / 100.0;
						Radius = new ValueExpression(0.0);
						if (Math.Abs(startRadius - endRadius) < tolerance)
						{
							if (Math.Abs(startRadius * 2.0 - chord) < tolerance || startRadius * 2.0 > chord)
							{
								isArc = true;
								Radius.Value = startRadius;
							}
						}
						else if (def.CircularMoveCorrection)
						{
							// Radii too far apart: with correction on, the end is moved along its
							// direction from the centre onto the start circle, so end (0,11)
							// becomes (0,10); without correction isArc stays false and the move
							// becomes linear.
							if (WorkPlane == ncMove.WorkingPlane.YZ)
							{
								isArc = true;
								endAngle = Math.Atan2(End.Z - ArcCenter.Z, End.Y - ArcCenter.Y);
								End.Y = ArcCenter.Y + startRadius * Math.Cos(endAngle);
								End.Z = ArcCenter.Z + startRadius * Math.Sin(endAngle);
								Radius.Value = startRadius;
							}
							else if (WorkPlane == ncMove.WorkingPlane.XZ)
							{
								isArc = true;
								endAngle = Math.Atan2(End.Z - ArcCenter.Z, End.X - ArcCenter.X);
								End.X = ArcCenter.X + startRadius * Math.Cos(endAngle);
								End.Z = ArcCenter.Z + startRadius * Math.Sin(endAngle);
								Radius.Value = startRadius;
							}
							else if (WorkPlane == ncMove.WorkingPlane.XY)
							{
								isArc = true;
								endAngle = Math.Atan2(End.Y - ArcCenter.Y, End.X - ArcCenter.X);
								End.X = ArcCenter.X + startRadius * Math.Cos(endAngle);
								End.Y = ArcCenter.Y + startRadius * Math.Sin(endAngle);
								Radius.Value = startRadius;
							}
						}
					}
					else
					{
						// Radius given: its sign is dropped, and with correction on a radius too
						// short for the chord becomes half the chord.
						Radius.Value = Math.Abs(Radius.Value);
						if (Radius.Value * 2.0 < chord && def.CircularMoveCorrection)
						{
							Radius.Value = chord / 2.0;
						}
						// Both centres on the chord's perpendicular bisector, at √(R² −
						// (chord/2)²) from its midpoint, are tried; the one giving the shorter arc
						// is kept, a tie keeping the second.
						if (WorkPlane == ncMove.WorkingPlane.YZ)
						{
							double midY = (Start.Y + End.Y) / 2.0;
							double midZ = (Start.Z + End.Z) / 2.0;
							isArc = true;
							ArcCenter.X = End.X;
							ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Z - Start.Z) / chord);
							ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Y - End.Y) / chord);
							ComputeArcLength(drawCircle: false);
							double firstLength = Length;
							ArcCenter.Y = midY - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Z - Start.Z) / chord);
							ArcCenter.Z = midZ - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Y - End.Y) / chord);
							ComputeArcLength(drawCircle: false);
							if (firstLength < Length)
							{
								ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Z - Start.Z) / chord);
								ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Y - End.Y) / chord);
							}
							ComputeArcLength(drawCircle: true);
						}
						else if (WorkPlane == ncMove.WorkingPlane.XZ)
						{
							double midX = (Start.X + End.X) / 2.0;
							double midZ = (Start.Z + End.Z) / 2.0;
							isArc = true;
							ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Z - Start.Z) / chord);
							ArcCenter.Y = End.Y;
							ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.X - End.X) / chord);
							ComputeArcLength(drawCircle: false);
							double firstLength = Length;
							ArcCenter.X = midX - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Z - Start.Z) / chord);
							ArcCenter.Z = midZ - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.X - End.X) / chord);
							ComputeArcLength(drawCircle: false);
							if (firstLength < Length)
							{
								ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Z - Start.Z) / chord);
								ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.X - End.X) / chord);
							}
							ComputeArcLength(drawCircle: true);
						}
						else if (WorkPlane == ncMove.WorkingPlane.XY)
						{
							// From (0,0) to (10,0) with R 10 the offset is √75 ≈ 8.66 and the
							// candidates are (5, −8.66) and (5, 8.66); clockwise about the first
							// the arc sweeps 60°, so it is kept.
							double midX = (Start.X + End.X) / 2.0;
							double midY = (Start.Y + End.Y) / 2.0;
							isArc = true;
							ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Y - Start.Y) / chord);
							ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.X - End.X) / chord);
							ArcCenter.Z = End.Z;
							ComputeArcLength(drawCircle: false);
							double firstLength = Length;
							ArcCenter.X = midX - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Y - Start.Y) / chord);
							ArcCenter.Y = midY - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.X - End.X) / chord);
							ComputeArcLength(drawCircle: false);
							if (firstLength < Length)
							{
								ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Y - Start.Y) / chord);
								ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.X - End.X) / chord);
							}
							ComputeArcLength(drawCircle: true);
						}
					}
					// When no arc was accepted the move becomes linear with its straight-line
					// length.
					if (isArc)
					{
						ComputeArcLength(drawCircle: true);
					}
					else
					{
						MoveType = ncMove.MoveType.Linear;
						Length = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Y - Start.Y, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
					}
				}
				else if (MoveType == ncMove.MoveType.CircularCCW)
				{
					// Same steps as the clockwise branch, with the centre offsets mirrored.
					if (WorkPlane == ncMove.WorkingPlane.YZ)
					{
						chord = Math.Sqrt(Math.Pow(End.Y - Start.Y, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
						startRadius = Math.Sqrt(Math.Pow(ArcCenter.Y - Start.Y, 2.0) + Math.Pow(ArcCenter.Z - Start.Z, 2.0));
						endRadius = Math.Sqrt(Math.Pow(End.Y - ArcCenter.Y, 2.0) + Math.Pow(End.Z - ArcCenter.Z, 2.0));
						ArcCenter.X = End.X;
					}
					else if (WorkPlane == ncMove.WorkingPlane.XZ)
					{
						chord = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
						startRadius = Math.Sqrt(Math.Pow(ArcCenter.X - Start.X, 2.0) + Math.Pow(ArcCenter.Z - Start.Z, 2.0));
						endRadius = Math.Sqrt(Math.Pow(End.X - ArcCenter.X, 2.0) + Math.Pow(End.Z - ArcCenter.Z, 2.0));
						ArcCenter.Y = End.Y;
					}
					else if (WorkPlane == ncMove.WorkingPlane.XY)
					{
						chord = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Y - Start.Y, 2.0));
						startRadius = Math.Sqrt(Math.Pow(ArcCenter.X - Start.X, 2.0) + Math.Pow(ArcCenter.Y - Start.Y, 2.0));
						endRadius = Math.Sqrt(Math.Pow(End.X - ArcCenter.X, 2.0) + Math.Pow(End.Y - ArcCenter.Y, 2.0));
						ArcCenter.Z = End.Z;
					}
					if (double.IsNaN(Radius.Value))
					{
						tolerance = Math.Max(startRadius, endRadius) / 100.0;
						Radius.Value = 0.0;
						if (Math.Abs(startRadius - endRadius) < tolerance)
						{
							if (Math.Abs(startRadius * 2.0 - chord) < tolerance || startRadius * 2.0 > chord)
							{
								isArc = true;
								Radius.Value = startRadius;
							}
						}
						else if (def.CircularMoveCorrection)
						{
							if (WorkPlane == ncMove.WorkingPlane.YZ)
							{
								isArc = true;
								endAngle = Math.Atan2(End.Z - ArcCenter.Z, End.Y - ArcCenter.Y);
								End.Y = ArcCenter.Y + startRadius * Math.Cos(endAngle);
								End.Z = ArcCenter.Z + startRadius * Math.Sin(endAngle);
								Radius.Value = startRadius;
							}
							else if (WorkPlane == ncMove.WorkingPlane.XZ)
							{
								isArc = true;
								endAngle = Math.Atan2(End.Z - ArcCenter.Z, End.X - ArcCenter.X);
								End.X = ArcCenter.X + startRadius * Math.Cos(endAngle);
								End.Z = ArcCenter.Z + startRadius * Math.Sin(endAngle);
								Radius.Value = startRadius;
							}
							else if (WorkPlane == ncMove.WorkingPlane.XY)
							{
								isArc = true;
								endAngle = Math.Atan2(End.Y - ArcCenter.Y, End.X - ArcCenter.X);
								End.X = ArcCenter.X + startRadius * Math.Cos(endAngle);
								End.Y = ArcCenter.Y + startRadius * Math.Sin(endAngle);
								Radius.Value = startRadius;
							}
						}
					}
					else
					{
						Radius.Value = Math.Abs(Radius.Value);
						if (Radius.Value * 2.0 < chord && def.CircularMoveCorrection)
						{
							Radius.Value = chord / 2.0;
						}
						if (WorkPlane == ncMove.WorkingPlane.YZ)
						{
							double midY = (Start.Y + End.Y) / 2.0;
							double midZ = (Start.Z + End.Z) / 2.0;
							isArc = true;
							ArcCenter.X = End.X;
							ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Z - End.Z) / chord);
							ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Y - Start.Y) / chord);
							ComputeArcLength(drawCircle: false);
							double firstLength = Length;
							ArcCenter.Y = midY - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Z - End.Z) / chord);
							ArcCenter.Z = midZ - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Y - Start.Y) / chord);
							ComputeArcLength(drawCircle: false);
							if (firstLength < Length)
							{
								ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Z - End.Z) / chord);
								ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.Y - Start.Y) / chord);
							}
							ComputeArcLength(drawCircle: true);
						}
						else if (WorkPlane == ncMove.WorkingPlane.XZ)
						{
							double midX = (Start.X + End.X) / 2.0;
							double midZ = (Start.Z + End.Z) / 2.0;
							isArc = true;
							ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Z - End.Z) / chord);
							ArcCenter.Y = End.Y;
							ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.X - Start.X) / chord);
							ComputeArcLength(drawCircle: false);
							double firstLength = Length;
							ArcCenter.X = midX - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Z - End.Z) / chord);
							ArcCenter.Z = midZ - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.X - Start.X) / chord);
							ComputeArcLength(drawCircle: false);
							if (firstLength < Length)
							{
								ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Z - End.Z) / chord);
								ArcCenter.Z = midZ + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.X - Start.X) / chord);
							}
							ComputeArcLength(drawCircle: true);
						}
						else if (WorkPlane == ncMove.WorkingPlane.XY)
						{
							double midX = (Start.X + End.X) / 2.0;
							double midY = (Start.Y + End.Y) / 2.0;
							isArc = true;
							ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Y - End.Y) / chord);
							ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.X - Start.X) / chord);
							ArcCenter.Z = End.Z;
							ComputeArcLength(drawCircle: false);
							double firstLength = Length;
							ArcCenter.X = midX - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Y - End.Y) / chord);
							ArcCenter.Y = midY - Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.X - Start.X) / chord);
							ComputeArcLength(drawCircle: false);
							if (firstLength < Length)
							{
								ArcCenter.X = midX + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((Start.Y - End.Y) / chord);
								ArcCenter.Y = midY + Math.Sqrt(Math.Pow(Radius.Value, 2.0) - Math.Pow(chord / 2.0, 2.0)) * ((End.X - Start.X) / chord);
							}
							ComputeArcLength(drawCircle: true);
						}
					}
					if (isArc)
					{
						ComputeArcLength(drawCircle: true);
					}
					else
					{
						MoveType = ncMove.MoveType.Linear;
						Length = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Y - Start.Y, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
					}
				}
				else if (MoveType == ncMove.MoveType.CircularAPT)
				{
					// APT arcs only switch to the custom plane here; their centre and length stay
					// as resolved.
					WorkPlane = ncMove.WorkingPlane.CUSTOM;
				}
				else
				{
					// Any other type is made linear with its straight length.
					MoveType = ncMove.MoveType.Linear;
					Length = Math.Sqrt(Math.Pow(End.X - Start.X, 2.0) + Math.Pow(End.Y - Start.Y, 2.0) + Math.Pow(End.Z - Start.Z, 2.0));
				}
				return Clone();
			}

			/// <summary>
			/// Expands a repeated (canned-cycle) move into rapids and feeds along the axis normal
			/// to the plane. Each repetition: rapid to the programmed in-plane position, rapid from
			/// the retract height to the depth value, linear to the reference value, then a rapid
			/// back to the retract height (Start mode) or to the depth value (Repeat mode). A
			/// working copy of the state carries the position between steps, and the cycle values
			/// are stored back for later repeated moves.
			/// </summary>
			internal List<MoveCommand> ExpandCycle(ref StartState state, ncMachineDef def)
			{
				List<MoveCommand> list = new List<MoveCommand>();
				// Without a modal retract height, the current position on the plane's normal axis
				// becomes it, such as Z 50 in the XY plane; it is in working units.
				if (double.IsNaN(state.Cycle.RetractHeight))
				{
					if (state.WorkPlane == ncMove.WorkingPlane.XY)
					{
						state.Cycle.RetractHeight = state.End.Z;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
					{
						state.Cycle.RetractHeight = state.End.Y;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
					{
						state.Cycle.RetractHeight = state.End.X;
					}
				}
				Cycle.RetractHeight = state.Cycle.RetractHeight;
				// A move without its own cycle mode takes the modal one, or Start when there is
				// none.
				if (Cycle.Mode == CycleState.CycleMode.None)
				{
					if (state.Cycle.Mode == CycleState.CycleMode.None)
					{
						Cycle.Mode = CycleState.CycleMode.Start;
					}
					else
					{
						Cycle.Mode = state.Cycle.Mode;
					}
				}
				// Depth and reference stay in program units: the steps' `ApplyState` converts and
				// offsets them as it does any programmed coordinate.
				Cycle.Depth.Resolve(state.Variables);
				if (double.IsNaN(Cycle.Depth.Value))
				{
					Cycle.Depth.Value = state.Cycle.Depth.Value;
				}
				End.ResolveX(state.Variables);
				End.ResolveY(state.Variables);
				End.ResolveZ(state.Variables);
				// The move's coordinate on the normal axis is the reference value; when it is not
				// given, the modal one is reused.
				if (state.WorkPlane == ncMove.WorkingPlane.XY)
				{
					if (!double.IsNaN(End.Z))
					{
						Cycle.Reference = End.Z;
					}
				}
				else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
				{
					if (!double.IsNaN(End.Y))
					{
						Cycle.Reference = End.Y;
					}
				}
				else if (state.WorkPlane == ncMove.WorkingPlane.YZ && !double.IsNaN(End.X))
				{
					Cycle.Reference = End.X;
				}
				if (double.IsNaN(Cycle.Reference))
				{
					Cycle.Reference = state.Cycle.Reference;
				}
				// Increment is the repetition count: the loop runs while i < value, so 1 gives one
				// pass and NaN none.
				Cycle.Increment.Resolve(state.Variables);
				for (int i = 0; i < Cycle.Increment.Value; i++)
				{
					// Each repetition works on a copy of the state, which carries the position
					// from step to step.
					StartState stepState = state.Clone();
					MoveCommand step = new MoveCommand(Line, Block, ncMove.MoveType.Rapid);
					if (state.WorkPlane == ncMove.WorkingPlane.XY)
					{
						step.End.X = End.X;
						step.End.Y = End.Y;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
					{
						step.End.X = End.X;
						step.End.Z = End.Z;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
					{
						step.End.Y = End.Y;
						step.End.Z = End.Z;
					}
					step.ApplyState(ref stepState, def);
					list.Add(step);
					// Rapid to the depth value: the copy's normal coordinate is set to the retract
					// height before ApplyState, and the step's start is then set back to the
					// height it actually left from.
					if (state.WorkPlane == ncMove.WorkingPlane.XY)
					{
						step = new MoveCommand(Line, Block, ncMove.MoveType.Rapid);
						double previousZ = stepState.End.Z;
						step.End.Z = Cycle.Depth.Value;
						stepState.End.Z = Cycle.RetractHeight;
						step.ApplyState(ref stepState, def);
						step.Start.Z = previousZ;
						list.Add(step);
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
					{
						step = new MoveCommand(Line, Block, ncMove.MoveType.Rapid);
						double previousY = stepState.End.Y;
						step.End.Y = Cycle.Depth.Value;
						stepState.End.Y = Cycle.RetractHeight;
						step.ApplyState(ref stepState, def);
						step.Start.Y = previousY;
						list.Add(step);
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
					{
						step = new MoveCommand(Line, Block, ncMove.MoveType.Rapid);
						double previousX = stepState.End.X;
						step.End.X = Cycle.Depth.Value;
						stepState.End.X = Cycle.RetractHeight;
						step.ApplyState(ref stepState, def);
						step.Start.X = previousX;
						list.Add(step);
					}
					// Feed move to the reference value on the normal axis; the in-plane
					// coordinates stay.
					step = new MoveCommand(Line, Block, ncMove.MoveType.Linear);
					if (state.WorkPlane == ncMove.WorkingPlane.XY)
					{
						step.End.Z = Cycle.Reference;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
					{
						step.End.Y = Cycle.Reference;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
					{
						step.End.X = Cycle.Reference;
					}
					step.ApplyState(ref stepState, def);
					list.Add(step);
					step = new MoveCommand(Line, Block, ncMove.MoveType.Rapid);
					// Start mode applies an empty rapid to take over the current position and
					// modal settings, then moves its end to the retract height.
					if (Cycle.Mode == CycleState.CycleMode.Start)
					{
						step.ApplyState(ref stepState, def);
						if (state.WorkPlane == ncMove.WorkingPlane.XY)
						{
							step.End.Z = Cycle.RetractHeight;
						}
						else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
						{
							step.End.Y = Cycle.RetractHeight;
						}
						else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
						{
							step.End.X = Cycle.RetractHeight;
						}
						// The end was set after ApplyState, so the length is taken again.
						step.Length = Math.Sqrt(Math.Pow(step.End.X - step.Start.X, 2.0) + Math.Pow(step.End.Y - step.Start.Y, 2.0) + Math.Pow(step.End.Z - step.Start.Z, 2.0));
					}
					else if (Cycle.Mode == CycleState.CycleMode.Repeat)
					{
						// Repeat mode ends at the depth value instead, set up like the second step
						// from the retract height.
						if (state.WorkPlane == ncMove.WorkingPlane.XY)
						{
							double previousZ = stepState.End.Z;
							stepState.End.Z = Cycle.RetractHeight;
							step.End.Z = Cycle.Depth.Value;
							step.ApplyState(ref stepState, def);
							step.Start.Z = previousZ;
						}
						else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
						{
							double previousY = stepState.End.Y;
							stepState.End.Y = Cycle.RetractHeight;
							step.End.Y = Cycle.Depth.Value;
							step.ApplyState(ref stepState, def);
							step.Start.Y = previousY;
						}
						else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
						{
							double previousX = stepState.End.X;
							stepState.End.X = Cycle.RetractHeight;
							step.End.X = Cycle.Depth.Value;
							step.ApplyState(ref stepState, def);
							step.Start.X = previousX;
						}
					}
					list.Add(step);
					// The live state continues from the working copy, with its normal coordinate
					// set to where the last step ended.
					state = stepState.Clone();
					if (state.WorkPlane == ncMove.WorkingPlane.XY)
					{
						state.End.Z = step.End.Z;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
					{
						state.End.Y = step.End.Y;
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
					{
						state.End.X = step.End.X;
					}
				}
				// The cycle values become modal, so following repeated moves without their own
				// depth or reference reuse them.
				state.Repeated = true;
				state.Cycle.RetractHeight = Cycle.RetractHeight;
				state.Cycle.Mode = Cycle.Mode;
				state.Cycle.Depth.Value = Cycle.Depth.Value;
				state.Cycle.Reference = Cycle.Reference;
				return list;
			}

			/// <summary>
			/// Advances the modal state to this move's end. With persistent IJK the centre is
			/// stored turned by −Angle about the rotation centre, because ResolveCenter turns it by
			/// +Angle again on the next move; otherwise centre and radius are cleared. In bevel
			/// mode both modal bevel angles become this move's end angles.
			/// </summary>
			private void StoreState(ref StartState state, ncMachineDef def)
			{
				state.End = End.Clone();
				state.EndAngles = EndAngles.Clone();
				if (state.KinMode == ncMove.KinMode.Bevel)
				{
					state.BevelEnd.AngleB = BevelEnd.AngleB;
					state.BevelEnd.AngleA = BevelEnd.AngleA;
					state.BevelStart.AngleB = BevelEnd.AngleB;
					state.BevelStart.AngleA = BevelEnd.AngleA;
				}
				if (def.IJKType == ncMove.ArcType.IJKPersistent)
				{
					if (state.WorkPlane == ncMove.WorkingPlane.XY)
					{
						state.ArcCenter = ArcCenter.Clone();
						double distance = Math.Sqrt(Math.Pow(ArcCenter.X - state.Center.X, 2.0) + Math.Pow(ArcCenter.Y - state.Center.Y, 2.0));
						double angle = Math.Atan2(ArcCenter.Y - state.Center.Y, ArcCenter.X - state.Center.X);
						state.ArcCenter.X = state.Center.X + distance * Math.Cos(angle - state.Angle);
						state.ArcCenter.Y = state.Center.Y + distance * Math.Sin(angle - state.Angle);
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
					{
						state.ArcCenter = ArcCenter.Clone();
						double distance = Math.Sqrt(Math.Pow(ArcCenter.X - state.Center.X, 2.0) + Math.Pow(ArcCenter.Z - state.Center.Z, 2.0));
						double angle = Math.Atan2(ArcCenter.Z - state.Center.Z, ArcCenter.X - state.Center.X);
						state.ArcCenter.X = state.Center.X + distance * Math.Cos(angle - state.Angle);
						state.ArcCenter.Z = state.Center.Z + distance * Math.Sin(angle - state.Angle);
					}
					else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
					{
						state.ArcCenter = ArcCenter.Clone();
						double distance = Math.Sqrt(Math.Pow(ArcCenter.Y - state.Center.Y, 2.0) + Math.Pow(ArcCenter.Z - state.Center.Z, 2.0));
						double angle = Math.Atan2(ArcCenter.Z - state.Center.Z, ArcCenter.Y - state.Center.Y);
						state.ArcCenter.Y = state.Center.Y + distance * Math.Cos(angle - state.Angle);
						state.ArcCenter.Z = state.Center.Z + distance * Math.Sin(angle - state.Angle);
					}
				}
				else
				{
					state.ArcCenter = new VectorExpression();
				}
				if (def.IJKType == ncMove.ArcType.IJKPersistent)
				{
					state.Radius = Radius;
				}
				else
				{
					state.Radius = new ValueExpression();
				}
			}

			/// <summary>
			/// Evaluates any expression text in coordinates, centre, angles, radius, feed and speed
			/// with the copied variables; where there is no expression or evaluation fails, the
			/// parsed value stays, NaN when none was given.
			/// </summary>
			private void ResolveExpressions(StartState state, ncMachineDef def)
			{
				End.ResolveX(state.Variables);
				End.ResolveY(state.Variables);
				End.ResolveZ(state.Variables);
				ArcCenter.ResolveX(state.Variables);
				ArcCenter.ResolveY(state.Variables);
				ArcCenter.ResolveZ(state.Variables);
				EndAngles.ResolveX(state.Variables);
				EndAngles.ResolveY(state.Variables);
				EndAngles.ResolveZ(state.Variables);
				Radius.Resolve(state.Variables);
				Feed.Resolve(state.Variables);
				Speed.Resolve(state.Variables);
			}

			/// <summary>
			/// Guesses whether the programmed centre is absolute or relative to the start: it
			/// resolves the centre both ways on clones and keeps the reading whose start and end
			/// radii agree, updating the modal ArcMode. For start (10,0), end (0,10), IJ (−10,0)
			/// with no offsets, relative gives centre (0,0) with radii 10 and 10, absolute gives
			/// (−10,0) with radii 20 and 14.14, so Relative is chosen.
			/// </summary>
			private void DetectArcMode(ref StartState state, ncMachineDef def)
			{
				MoveCommand current = Clone();
				StartState probe = state.Clone();
				MoveCommand absolute = current.Clone();
				probe.ArcMode = ncMove.ArcType.Absolute;
				absolute.ResolveCenter(probe, def);
				VectorExpression absoluteCenter = absolute.ArcCenter.Clone();
				MoveCommand relative = current.Clone();
				probe.ArcMode = ncMove.ArcType.Relative;
				relative.ResolveCenter(probe, def);
				VectorExpression relativeCenter = relative.ArcCenter.Clone();
				double absoluteStart = 0.0;
				double absoluteEnd = 0.0;
				double relativeStart = 0.0;
				double relativeEnd = 0.0;
				double chord = 0.0;
				if (state.WorkPlane == ncMove.WorkingPlane.YZ)
				{
					chord = Math.Sqrt(Math.Pow(current.End.Y - state.End.Y, 2.0) + Math.Pow(current.End.Z - state.End.Z, 2.0));
				}
				else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
				{
					chord = Math.Sqrt(Math.Pow(current.End.X - state.End.X, 2.0) + Math.Pow(current.End.Z - state.End.Z, 2.0));
				}
				else if (state.WorkPlane == ncMove.WorkingPlane.XY)
				{
					chord = Math.Sqrt(Math.Pow(current.End.X - state.End.X, 2.0) + Math.Pow(current.End.Y - state.End.Y, 2.0));
				}
				// Start and end coincide, as for a full circle: both readings fit, so relative is
				// assumed.
				if (chord < 1E-09)
				{
					state.ArcMode = ncMove.ArcType.Relative;
					return;
				}
				if (state.WorkPlane == ncMove.WorkingPlane.YZ)
				{
					absoluteStart = Math.Sqrt(Math.Pow(state.End.Y - absoluteCenter.Y, 2.0) + Math.Pow(state.End.Z - absoluteCenter.Z, 2.0));
					absoluteEnd = Math.Sqrt(Math.Pow(current.End.Y - absoluteCenter.Y, 2.0) + Math.Pow(current.End.Z - absoluteCenter.Z, 2.0));
					relativeStart = Math.Sqrt(Math.Pow(state.End.Y - relativeCenter.Y, 2.0) + Math.Pow(state.End.Z - relativeCenter.Z, 2.0));
					relativeEnd = Math.Sqrt(Math.Pow(current.End.Y - relativeCenter.Y, 2.0) + Math.Pow(current.End.Z - relativeCenter.Z, 2.0));
				}
				if (state.WorkPlane == ncMove.WorkingPlane.XZ)
				{
					absoluteStart = Math.Sqrt(Math.Pow(state.End.X - absoluteCenter.X, 2.0) + Math.Pow(state.End.Z - absoluteCenter.Z, 2.0));
					absoluteEnd = Math.Sqrt(Math.Pow(current.End.X - absoluteCenter.X, 2.0) + Math.Pow(current.End.Z - absoluteCenter.Z, 2.0));
					relativeStart = Math.Sqrt(Math.Pow(state.End.X - relativeCenter.X, 2.0) + Math.Pow(state.End.Z - relativeCenter.Z, 2.0));
					relativeEnd = Math.Sqrt(Math.Pow(current.End.X - relativeCenter.X, 2.0) + Math.Pow(current.End.Z - relativeCenter.Z, 2.0));
				}
				if (state.WorkPlane == ncMove.WorkingPlane.XY)
				{
					absoluteStart = Math.Sqrt(Math.Pow(state.End.X - absoluteCenter.X, 2.0) + Math.Pow(state.End.Y - absoluteCenter.Y, 2.0));
					absoluteEnd = Math.Sqrt(Math.Pow(current.End.X - absoluteCenter.X, 2.0) + Math.Pow(current.End.Y - absoluteCenter.Y, 2.0));
					relativeStart = Math.Sqrt(Math.Pow(state.End.X - relativeCenter.X, 2.0) + Math.Pow(state.End.Y - relativeCenter.Y, 2.0));
					relativeEnd = Math.Sqrt(Math.Pow(current.End.X - relativeCenter.X, 2.0) + Math.Pow(current.End.Y - relativeCenter.Y, 2.0));
				}
				// The first two tests pick a reading that fits a hundred times better than the
				// other while the other misses by more than a thousandth of a radius.
				double tolerance = Math.Max(absoluteStart, absoluteEnd) / 1000.0;
				if (Math.Abs(absoluteStart - absoluteEnd) < Math.Abs(relativeStart - relativeEnd) / 100.0 && Math.Abs(relativeStart - relativeEnd) > tolerance)
				{
					state.ArcMode = ncMove.ArcType.Absolute;
					return;
				}
				tolerance = Math.Max(relativeStart, relativeEnd) / 1000.0;
				if (Math.Abs(relativeStart - relativeEnd) < Math.Abs(absoluteStart - absoluteEnd) / 100.0 && Math.Abs(absoluteStart - absoluteEnd) > tolerance)
				{
					state.ArcMode = ncMove.ArcType.Relative;
					return;
				}
				// Otherwise, when the absolute reading fits within 1%, an absolute modal mode is
				// kept; it becomes absolute only if the relative reading misses by more than 1%
				// and the chord exceeds a fiftieth of the radius, so very short arcs do not flip
				// it. The relative test below mirrors this.
				tolerance = Math.Max(absoluteStart, absoluteEnd) / 100.0;
				if (Math.Abs(absoluteStart - absoluteEnd) < tolerance)
				{
					if (state.ArcMode == ncMove.ArcType.Absolute)
					{
						return;
					}
					tolerance = Math.Max(relativeStart, relativeEnd) / 100.0;
					if (Math.Abs(relativeStart - relativeEnd) > tolerance)
					{
						if (chord > Math.Min(absoluteStart, absoluteEnd) / 50.0)
						{
							state.ArcMode = ncMove.ArcType.Absolute;
						}
						return;
					}
				}
				tolerance = Math.Max(relativeStart, relativeEnd) / 100.0;
				if (Math.Abs(relativeStart - relativeEnd) < tolerance)
				{
					if (state.ArcMode == ncMove.ArcType.Relative)
					{
						return;
					}
					tolerance = Math.Max(absoluteStart, absoluteEnd) / 100.0;
					if (Math.Abs(absoluteStart - absoluteEnd) > tolerance)
					{
						if (chord > Math.Min(relativeStart, relativeEnd) / 50.0)
						{
							state.ArcMode = ncMove.ArcType.Relative;
						}
					}
				}
			}

			/// <summary>
			/// Takes the modal settings into the move: a copy of the variables, tool, depth, plane,
			/// material side and kinematics. Given feed and speed are converted and become modal;
			/// the move then uses the modal feed, except that rapids get the definition's rapid
			/// speed. A feed at or above that speed makes the move a rapid, so with rapid speed
			/// 5000 a linear move at F 6000 becomes a rapid.
			/// </summary>
			private void CopyState(ref StartState state, ncMachineDef def)
			{
				Variables = new List<ncVar>();
				foreach (ncVar variable in state.Variables)
				{
					Variables.Add(variable.Clone());
				}
				ToolNumber = state.ToolNumber;
				if (!double.IsNaN(Feed.Value))
				{
					state.Feed.Value = Feed.Value * def.ConversionFactorF;
				}
				if (!double.IsNaN(Speed.Value))
				{
					state.Speed.Value = Speed.Value * def.ConversionFactorS;
				}
				Feed.Value = state.Feed.Value;
				if (MoveType == ncMove.MoveType.Rapid)
				{
					Feed.Value = def.DefaultRapidSpeed;
				}
				if (Feed.Value >= def.DefaultRapidSpeed)
				{
					MoveType = ncMove.MoveType.Rapid;
				}
				Speed.Value = state.Speed.Value;
				DepthCut = state.DepthCut;
				WorkPlane = state.WorkPlane;
				Side = state.Side;
				KinMode = state.KinMode;
				KinDefinition = state.KinDefinition;
			}

			/// <summary>
			/// Starts the move at the previous end; in bevel mode the start bevel is the modal one,
			/// or the move's own end angles when locked. Length is the straight distance from the
			/// previous end, which ComputeArcMove replaces for arcs.
			/// </summary>
			private void SetStart(ref StartState state)
			{
				Start = state.End.Clone();
				StartAngles = state.EndAngles.Clone();
				if (state.KinMode == ncMove.KinMode.Bevel)
				{
					BevelStart = state.BevelStart.Clone();
					if (BevelEnd.Locked)
					{
						BevelStart.AngleA = BevelEnd.AngleA;
						BevelStart.AngleB = BevelEnd.AngleB;
					}
				}
				DepthCutStart = state.DepthCut;
				Length = Math.Sqrt(Math.Pow(End.X - state.End.X, 2.0) + Math.Pow(End.Y - state.End.Y, 2.0) + Math.Pow(End.Z - state.End.Z, 2.0));
			}

			/// <summary>
			/// Works out the end in working units one axis at a time: a missing axis keeps the
			/// previous end; a relative axis (modal or per axis) adds its converted, scaled value
			/// to the previous end; an absolute axis adds reference shift and work offset and
			/// scales about the pivot. The in-plane result is then rotated about the rotation
			/// centre by Angle.
			/// </summary>
			private void ResolveEnd(StartState state, ncMachineDef def)
			{
				bool hasX = false;
				bool hasY = false;
				bool hasZ = false;
				if (double.IsNaN(End.X))
				{
					End.X = state.End.X;
				}
				else
				{
					// X 10 with factor 1, offset 5 and no shift or scaling gives 15; relative X 10
					// from 20 gives 30.
					End.X *= def.ConversionFactorX;
					if (state.XyzRelative || End.XRelative)
					{
						if (state.Scale != null)
						{
							End.X = state.End.X + End.X * state.Scale.X;
						}
						else
						{
							End.X += state.End.X;
						}
					}
					else
					{
						End.X += state.ReferenceShift.X + state.Offset.X;
						if (state.Scale != null)
						{
							End.X = state.Pivot.X + (End.X - state.Pivot.X) * state.Scale.X;
						}
					}
					hasX = true;
				}
				if (double.IsNaN(End.Y))
				{
					End.Y = state.End.Y;
				}
				else
				{
					End.Y *= def.ConversionFactorY;
					if (state.XyzRelative || End.YRelative)
					{
						if (state.Scale != null)
						{
							End.Y = state.End.Y + End.Y * state.Scale.Y;
						}
						else
						{
							End.Y += state.End.Y;
						}
					}
					else
					{
						End.Y += state.ReferenceShift.Y + state.Offset.Y;
						if (state.Scale != null)
						{
							End.Y = state.Pivot.Y + (End.Y - state.Pivot.Y) * state.Scale.Y;
						}
					}
					hasY = true;
				}
				if (double.IsNaN(End.Z))
				{
					End.Z = state.End.Z;
				}
				else
				{
					End.Z *= def.ConversionFactorZ;
					if (state.XyzRelative || End.ZRelative)
					{
						if (state.Scale != null)
						{
							End.Z = state.End.Z + End.Z * state.Scale.Z;
						}
						else
						{
							End.Z += state.End.Z;
						}
					}
					else
					{
						End.Z += state.ReferenceShift.Z + state.Offset.Z;
						if (state.Scale != null)
						{
							End.Z = state.Pivot.Z + (End.Z - state.Pivot.Z) * state.Scale.Z;
						}
					}
					hasZ = true;
				}
				// Rotation: the previous end is first turned back by −Angle into the program
				// frame, where missing axes and relative deltas are applied, and the point is then
				// turned by +Angle. With Angle 90° about the origin, absolute X10 Y0 ends at
				// (0,10).
				if (state.WorkPlane == ncMove.WorkingPlane.XY)
				{
					double x = End.X;
					double y = End.Y;
					double deltaX = End.X - state.End.X;
					double deltaY = End.Y - state.End.Y;
					double startDistance = Math.Sqrt(Math.Pow(state.End.X - state.Center.X, 2.0) + Math.Pow(state.End.Y - state.Center.Y, 2.0));
					double startAngle = Math.Atan2(state.End.Y - state.Center.Y, state.End.X - state.Center.X);
					if (!hasX)
					{
						x = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
					}
					else if (state.XyzRelative || End.XRelative)
					{
						x = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
						x += deltaX;
					}
					if (!hasY)
					{
						y = state.Center.Y + startDistance * Math.Sin(startAngle - state.Angle);
					}
					else if (state.XyzRelative || End.YRelative)
					{
						y = state.Center.Y + startDistance * Math.Sin(startAngle - state.Angle);
						y += deltaY;
					}
					double distance = Math.Sqrt(Math.Pow(x - state.Center.X, 2.0) + Math.Pow(y - state.Center.Y, 2.0));
					double angle = Math.Atan2(y - state.Center.Y, x - state.Center.X);
					End.X = state.Center.X + distance * Math.Cos(angle + state.Angle);
					End.Y = state.Center.Y + distance * Math.Sin(angle + state.Angle);
				}
				else if (state.WorkPlane == ncMove.WorkingPlane.XZ)
				{
					double x = End.X;
					double z = End.Z;
					double deltaX = End.X - state.End.X;
					double deltaZ = End.Z - state.End.Z;
					double startDistance = Math.Sqrt(Math.Pow(state.End.X - state.Center.X, 2.0) + Math.Pow(state.End.Z - state.Center.Z, 2.0));
					double startAngle = Math.Atan2(state.End.Z - state.Center.Z, state.End.X - state.Center.X);
					if (!hasX)
					{
						x = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
					}
					else if (state.XyzRelative || End.XRelative)
					{
						x = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
						x += deltaX;
					}
					if (!hasZ)
					{
						z = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
					}
					else if (state.XyzRelative || End.ZRelative)
					{
						z = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
						z += deltaZ;
					}
					double distance = Math.Sqrt(Math.Pow(x - state.Center.X, 2.0) + Math.Pow(z - state.Center.Z, 2.0));
					double angle = Math.Atan2(z - state.Center.Z, x - state.Center.X);
					End.X = state.Center.X + distance * Math.Cos(angle + state.Angle);
					End.Z = state.Center.Z + distance * Math.Sin(angle + state.Angle);
				}
				else if (state.WorkPlane == ncMove.WorkingPlane.YZ)
				{
					double y = End.Y;
					double z = End.Z;
					double deltaY = End.Y - state.End.Y;
					double deltaZ = End.Z - state.End.Z;
					double startDistance = Math.Sqrt(Math.Pow(state.End.Y - state.Center.Y, 2.0) + Math.Pow(state.End.Z - state.Center.Z, 2.0));
					double startAngle = Math.Atan2(state.End.Z - state.Center.Z, state.End.Y - state.Center.Y);
					if (!hasY)
					{
						y = state.Center.Y + startDistance * Math.Cos(startAngle - state.Angle);
					}
					else if (state.XyzRelative || End.YRelative)
					{
						y = state.Center.Y + startDistance * Math.Cos(startAngle - state.Angle);
						y += deltaY;
					}
					if (!hasZ)
					{
						z = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
					}
					else if (state.XyzRelative || End.ZRelative)
					{
						z = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
						z += deltaZ;
					}
					double distance = Math.Sqrt(Math.Pow(y - state.Center.Y, 2.0) + Math.Pow(z - state.Center.Z, 2.0));
					double angle = Math.Atan2(z - state.Center.Z, y - state.Center.Y);
					End.Y = state.Center.Y + distance * Math.Cos(angle + state.Angle);
					End.Z = state.Center.Z + distance * Math.Sin(angle + state.Angle);
				}
			}

			/// <summary>
			/// Resolves the rotary end angles into radians: a missing angle keeps the previous one,
			/// and a given one is converted unless the definition uses direction vectors, where the
			/// values are taken as they are.
			/// </summary>
			private void ResolveAngles(StartState state, ncMachineDef def)
			{
				if (double.IsNaN(EndAngles.X))
				{
					EndAngles.X = state.EndAngles.X;
				}
				else
				{
					if (def.CoordDef != ncMove.KinDefinition.DirVector)
					{
						EndAngles.X = EndAngles.X * def.ConversionFactorA * Math.PI / 180.0;
					}
					if (state.AbcRelative)
					{
						// Relative angles add to the previous end only, as relative coordinates
						// do; absolute ones add the reference and offset angles.
						EndAngles.X += state.EndAngles.X;
					}
					else
					{
						EndAngles.X += state.ReferenceAngles.X + state.OffsetAngles.X;
					}
				}
				if (double.IsNaN(EndAngles.Y))
				{
					EndAngles.Y = state.EndAngles.Y;
				}
				else
				{
					if (def.CoordDef != ncMove.KinDefinition.DirVector)
					{
						EndAngles.Y = EndAngles.Y * def.ConversionFactorB * Math.PI / 180.0;
					}
					if (state.AbcRelative)
					{
						EndAngles.Y += state.EndAngles.Y;
					}
					else
					{
						EndAngles.Y += state.ReferenceAngles.Y + state.OffsetAngles.Y;
					}
				}
				if (double.IsNaN(EndAngles.Z))
				{
					EndAngles.Z = state.EndAngles.Z;
					return;
				}
				if (def.CoordDef != ncMove.KinDefinition.DirVector)
				{
					EndAngles.Z = EndAngles.Z * def.ConversionFactorC * Math.PI / 180.0;
				}
				if (state.AbcRelative)
				{
					EndAngles.Z += state.EndAngles.Z;
				}
				else
				{
					EndAngles.Z += state.ReferenceAngles.Z + state.OffsetAngles.Z;
				}
			}

			/// <summary>
			/// Works out the arc centre in working units per axis following the modal ArcMode:
			/// Relative adds the scaled value to the start, RelativetoEnd to the end, and otherwise
			/// shift and offset are added and the result scaled about the pivot. A missing axis
			/// takes the persistent centre under IJKPersistent, else the end (RelativetoEnd) or the
			/// start. A given radius is converted and scaled; a missing one comes from the state
			/// under IJKPersistent. The in-plane centre is then rotated as in ResolveEnd.
			/// </summary>
			private void ResolveCenter(StartState state, ncMachineDef def)
			{
				// A radius has a single length, so it takes the largest absolute scale factor:
				// scales 2, 1, 1 give 2.
				double scaleFactor = 1.0;
				if (state.Scale != null)
				{
					scaleFactor = Math.Max(Math.Abs(state.Scale.X), Math.Abs(state.Scale.Y));
					scaleFactor = Math.Max(scaleFactor, Math.Abs(state.Scale.Z));
				}
				bool hasI = false;
				bool hasJ = false;
				bool hasK = false;
				if (double.IsNaN(ArcCenter.X))
				{
					// Persistent centres count as given, so the rotation step below treats them
					// like programmed ones.
					if (def.IJKType == ncMove.ArcType.IJKPersistent)
					{
						ArcCenter.X = state.ArcCenter.X;
						hasI = true;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						ArcCenter.X = End.X;
					}
					else
					{
						ArcCenter.X = state.End.X;
					}
				}
				else
				{
					ArcCenter.X *= def.ConversionFactorI;
					if (state.ArcMode == ncMove.ArcType.Relative)
					{
						if (state.Scale != null)
						{
							ArcCenter.X *= state.Scale.X;
						}
						ArcCenter.X += state.End.X;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						if (state.Scale != null)
						{
							ArcCenter.X *= state.Scale.X;
						}
						ArcCenter.X += End.X;
					}
					else
					{
						ArcCenter.X += state.ReferenceShift.X + state.Offset.X;
						if (state.Scale != null)
						{
							ArcCenter.X = state.Pivot.X + (ArcCenter.X - state.Pivot.X) * state.Scale.X;
						}
					}
					hasI = true;
				}
				if (double.IsNaN(ArcCenter.Y))
				{
					if (def.IJKType == ncMove.ArcType.IJKPersistent)
					{
						ArcCenter.Y = state.ArcCenter.Y;
						hasJ = true;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						ArcCenter.Y = End.Y;
					}
					else
					{
						ArcCenter.Y = state.End.Y;
					}
				}
				else
				{
					ArcCenter.Y *= def.ConversionFactorJ;
					if (state.ArcMode == ncMove.ArcType.Relative)
					{
						if (state.Scale != null)
						{
							ArcCenter.Y *= state.Scale.Y;
						}
						ArcCenter.Y += state.End.Y;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						if (state.Scale != null)
						{
							ArcCenter.Y *= state.Scale.Y;
						}
						ArcCenter.Y += End.Y;
					}
					else
					{
						ArcCenter.Y += state.ReferenceShift.Y + state.Offset.Y;
						if (state.Scale != null)
						{
							ArcCenter.Y = state.Pivot.Y + (ArcCenter.Y - state.Pivot.Y) * state.Scale.Y;
						}
					}
					hasJ = true;
				}
				if (double.IsNaN(ArcCenter.Z))
				{
					if (def.IJKType == ncMove.ArcType.IJKPersistent)
					{
						ArcCenter.Z = state.ArcCenter.Z;
						hasK = true;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						ArcCenter.Z = End.Z;
					}
					else
					{
						ArcCenter.Z = state.End.Z;
					}
				}
				else
				{
					ArcCenter.Z *= def.ConversionFactorK;
					if (state.ArcMode == ncMove.ArcType.Relative)
					{
						if (state.Scale != null)
						{
							ArcCenter.Z *= state.Scale.Z;
						}
						ArcCenter.Z += state.End.Z;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						if (state.Scale != null)
						{
							ArcCenter.Z *= state.Scale.Z;
						}
						ArcCenter.Z += End.Z;
					}
					else
					{
						ArcCenter.Z += state.ReferenceShift.Z + state.Offset.Z;
						if (state.Scale != null)
						{
							ArcCenter.Z = state.Pivot.Z + (ArcCenter.Z - state.Pivot.Z) * state.Scale.Z;
						}
					}
					hasK = true;
				}
				if (double.IsNaN(Radius.Value))
				{
					if (def.IJKType == ncMove.ArcType.IJKPersistent)
					{
						Radius = state.Radius;
					}
				}
				else
				{
					Radius.Value *= def.ConversionFactorR;
					Radius.Value *= scaleFactor;
				}
				// As in ResolveEnd, relative centres are rebuilt from the start (or the end for
				// RelativetoEnd) turned back by −Angle plus the programmed offset, and the result
				// is turned by +Angle.
				if (state.WorkPlane == ncMove.WorkingPlane.XY)
				{
					double centerX = ArcCenter.X;
					double centerY = ArcCenter.Y;
					double fromStartX = ArcCenter.X - state.End.X;
					double fromStartY = ArcCenter.Y - state.End.Y;
					double fromEndX = ArcCenter.X - End.X;
					double fromEndY = ArcCenter.Y - End.Y;
					double startDistance = Math.Sqrt(Math.Pow(state.End.X - state.Center.X, 2.0) + Math.Pow(state.End.Y - state.Center.Y, 2.0));
					double startAngle = Math.Atan2(state.End.Y - state.Center.Y, state.End.X - state.Center.X);
					double endDistance = Math.Sqrt(Math.Pow(End.X - state.Center.X, 2.0) + Math.Pow(End.Y - state.Center.Y, 2.0));
					double endAngle = Math.Atan2(End.Y - state.Center.Y, End.X - state.Center.X);
					if (!hasI)
					{
						centerX = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
					}
					else if (state.ArcMode == ncMove.ArcType.Relative)
					{
						centerX = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
						centerX += fromStartX;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						centerX = state.Center.X + endDistance * Math.Cos(endAngle - state.Angle);
						centerX += fromEndX;
					}
					if (!hasJ)
					{
						centerY = state.Center.Y + startDistance * Math.Sin(startAngle - state.Angle);
					}
					else if (state.ArcMode == ncMove.ArcType.Relative)
					{
						centerY = state.Center.Y + startDistance * Math.Sin(startAngle - state.Angle);
						centerY += fromStartY;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						centerY = state.Center.Y + endDistance * Math.Sin(endAngle - state.Angle);
						centerY += fromEndY;
					}
					double distance = Math.Sqrt(Math.Pow(centerX - state.Center.X, 2.0) + Math.Pow(centerY - state.Center.Y, 2.0));
					double angle = Math.Atan2(centerY - state.Center.Y, centerX - state.Center.X);
					ArcCenter.X = state.Center.X + distance * Math.Cos(angle + state.Angle);
					ArcCenter.Y = state.Center.Y + distance * Math.Sin(angle + state.Angle);
					return;
				}
				if (state.WorkPlane == ncMove.WorkingPlane.XZ)
				{
					double centerX = ArcCenter.X;
					double centerZ = ArcCenter.Z;
					double fromStartX = ArcCenter.X - state.End.X;
					double fromStartZ = ArcCenter.Z - state.End.Z;
					double fromEndX = ArcCenter.X - End.X;
					double fromEndZ = ArcCenter.Z - End.Z;
					double startDistance = Math.Sqrt(Math.Pow(state.End.X - state.Center.X, 2.0) + Math.Pow(state.End.Z - state.Center.Z, 2.0));
					double startAngle = Math.Atan2(state.End.Z - state.Center.Z, state.End.X - state.Center.X);
					double endDistance = Math.Sqrt(Math.Pow(End.X - state.Center.X, 2.0) + Math.Pow(End.Z - state.Center.Z, 2.0));
					double endAngle = Math.Atan2(End.Z - state.Center.Z, End.X - state.Center.X);
					if (!hasI)
					{
						centerX = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
					}
					else if (state.ArcMode == ncMove.ArcType.Relative)
					{
						centerX = state.Center.X + startDistance * Math.Cos(startAngle - state.Angle);
						centerX += fromStartX;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						centerX = state.Center.X + endDistance * Math.Cos(endAngle - state.Angle);
						centerX += fromEndX;
					}
					if (!hasK)
					{
						centerZ = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
					}
					else if (state.ArcMode == ncMove.ArcType.Relative)
					{
						centerZ = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
						centerZ += fromStartZ;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						centerZ = state.Center.Z + endDistance * Math.Sin(endAngle - state.Angle);
						centerZ += fromEndZ;
					}
					double distance = Math.Sqrt(Math.Pow(centerX - state.Center.X, 2.0) + Math.Pow(centerZ - state.Center.Z, 2.0));
					double angle = Math.Atan2(centerZ - state.Center.Z, centerX - state.Center.X);
					ArcCenter.X = state.Center.X + distance * Math.Cos(angle + state.Angle);
					ArcCenter.Z = state.Center.Z + distance * Math.Sin(angle + state.Angle);
					return;
				}
				if (state.WorkPlane == ncMove.WorkingPlane.YZ)
				{
					double centerY = ArcCenter.Y;
					double centerZ = ArcCenter.Z;
					double fromStartY = ArcCenter.Y - state.End.Y;
					double fromStartZ = ArcCenter.Z - state.End.Z;
					double fromEndY = ArcCenter.Y - End.Y;
					double fromEndZ = ArcCenter.Z - End.Z;
					double startDistance = Math.Sqrt(Math.Pow(state.End.Y - state.Center.Y, 2.0) + Math.Pow(state.End.Z - state.Center.Z, 2.0));
					double startAngle = Math.Atan2(state.End.Z - state.Center.Z, state.End.Y - state.Center.Y);
					double endDistance = Math.Sqrt(Math.Pow(End.Y - state.Center.Y, 2.0) + Math.Pow(End.Z - state.Center.Z, 2.0));
					double endAngle = Math.Atan2(End.Z - state.Center.Z, End.Y - state.Center.Y);
					if (!hasJ)
					{
						centerY = state.Center.Y + startDistance * Math.Cos(startAngle - state.Angle);
					}
					else if (state.ArcMode == ncMove.ArcType.Relative)
					{
						centerY = state.Center.Y + startDistance * Math.Cos(startAngle - state.Angle);
						centerY += fromStartY;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						centerY = state.Center.Y + endDistance * Math.Cos(endAngle - state.Angle);
						centerY += fromEndY;
					}
					if (!hasK)
					{
						centerZ = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
					}
					else if (state.ArcMode == ncMove.ArcType.Relative)
					{
						centerZ = state.Center.Z + startDistance * Math.Sin(startAngle - state.Angle);
						centerZ += fromStartZ;
					}
					else if (state.ArcMode == ncMove.ArcType.RelativetoEnd)
					{
						centerZ = state.Center.Z + endDistance * Math.Sin(endAngle - state.Angle);
						centerZ += fromEndZ;
					}
					double distance = Math.Sqrt(Math.Pow(centerY - state.Center.Y, 2.0) + Math.Pow(centerZ - state.Center.Z, 2.0));
					double angle = Math.Atan2(centerZ - state.Center.Z, centerY - state.Center.Y);
					ArcCenter.Y = state.Center.Y + distance * Math.Cos(angle + state.Angle);
					ArcCenter.Z = state.Center.Z + distance * Math.Sin(angle + state.Angle);
				}
			}

			/// <summary>
			/// Reads the arc as three points in XY: the previous end, the programmed centre
			/// coordinates as a point on the arc, and the end. The sign of the point determinant
			/// gives the direction (positive counter-clockwise), and the circumscribed circle
			/// follows from determinant ratios. Points (0,0), (1,1), (2,0) give determinant −2, so
			/// clockwise, centre (1,0) and radius 1. The centre is then cleared, ResolveCenter
			/// applies the radius factor, and ComputeArcMove places the centre from the radius.
			/// </summary>
			private void ArcFromThreePoints(StartState state, ncMachineDef def)
			{
				double[,] points = new double[3, 3];
				points[0, 0] = state.End.X;
				points[0, 1] = state.End.Y;
				points[0, 2] = 1.0;
				points[1, 0] = ArcCenter.X;
				points[1, 1] = ArcCenter.Y;
				points[1, 2] = 1.0;
				points[2, 0] = End.X;
				points[2, 1] = End.Y;
				points[2, 2] = 1.0;
				if (Matrix3.Determinant(points) > 0.0)
				{
					MoveType = ncMove.MoveType.CircularCCW;
				}
				else
				{
					MoveType = ncMove.MoveType.CircularCW;
				}
				double[,] centerXMatrix = new double[3, 3];
				centerXMatrix[0, 0] = Math.Pow(state.End.X, 2.0) + Math.Pow(state.End.Y, 2.0);
				centerXMatrix[0, 1] = state.End.Y;
				centerXMatrix[0, 2] = 1.0;
				centerXMatrix[1, 0] = Math.Pow(ArcCenter.X, 2.0) + Math.Pow(ArcCenter.Y, 2.0);
				centerXMatrix[1, 1] = ArcCenter.Y;
				centerXMatrix[1, 2] = 1.0;
				centerXMatrix[2, 0] = Math.Pow(End.X, 2.0) + Math.Pow(End.Y, 2.0);
				centerXMatrix[2, 1] = End.Y;
				centerXMatrix[2, 2] = 1.0;
				double[,] centerYMatrix = new double[3, 3];
				centerYMatrix[0, 0] = Math.Pow(state.End.X, 2.0) + Math.Pow(state.End.Y, 2.0);
				centerYMatrix[0, 1] = state.End.X;
				centerYMatrix[0, 2] = 1.0;
				centerYMatrix[1, 0] = Math.Pow(ArcCenter.X, 2.0) + Math.Pow(ArcCenter.Y, 2.0);
				centerYMatrix[1, 1] = ArcCenter.X;
				centerYMatrix[1, 2] = 1.0;
				centerYMatrix[2, 0] = Math.Pow(End.X, 2.0) + Math.Pow(End.Y, 2.0);
				centerYMatrix[2, 1] = End.X;
				centerYMatrix[2, 2] = 1.0;
				double[,] radiusMatrix = new double[3, 3];
				radiusMatrix[0, 0] = Math.Pow(state.End.X, 2.0) + Math.Pow(state.End.Y, 2.0);
				radiusMatrix[0, 1] = state.End.X;
				radiusMatrix[0, 2] = state.End.Y;
				radiusMatrix[1, 0] = Math.Pow(ArcCenter.X, 2.0) + Math.Pow(ArcCenter.Y, 2.0);
				radiusMatrix[1, 1] = ArcCenter.X;
				radiusMatrix[1, 2] = ArcCenter.Y;
				radiusMatrix[2, 0] = Math.Pow(End.X, 2.0) + Math.Pow(End.Y, 2.0);
				radiusMatrix[2, 1] = End.X;
				radiusMatrix[2, 2] = End.Y;
				double centerX = 0.5 * Matrix3.Determinant(centerXMatrix) / Matrix3.Determinant(points);
				double centerY = -0.5 * Matrix3.Determinant(centerYMatrix) / Matrix3.Determinant(points);
				Radius.Value = Math.Sqrt(Math.Pow(centerX, 2.0) + Math.Pow(centerY, 2.0) + Matrix3.Determinant(radiusMatrix) / Matrix3.Determinant(points));
				ArcCenter = new VectorExpression();
				ResolveCenter(state, def);
				ComputeArcLength(drawCircle: true);
			}

			/// <summary>
			/// The radius field holds a sweep in degrees: its sign sets the direction (positive
			/// counter-clockwise), and the end is the start turned about the centre by it in XY.
			/// Start (10,0), centre (0,0) and sweep 90 give a counter-clockwise arc ending at
			/// (0,10). The radius is then cleared, so ComputeArcMove checks the centre instead.
			/// </summary>
			private void ArcFromCenterAngle(StartState state, ncMachineDef def)
			{
				double sweep = Radius.Value;
				if (sweep > 0.0)
				{
					MoveType = ncMove.MoveType.CircularCCW;
				}
				else
				{
					MoveType = ncMove.MoveType.CircularCW;
				}
				double startAngle = Math.Atan2(state.End.Y - ArcCenter.Y, state.End.X - ArcCenter.X);
				Radius.Value = Math.Sqrt(Math.Pow(state.End.X - ArcCenter.X, 2.0) + Math.Pow(state.End.Y - ArcCenter.Y, 2.0));
				End.X = ArcCenter.X + Radius.Value * Math.Cos(startAngle + sweep * Math.PI / 180.0);
				End.Y = ArcCenter.Y + Radius.Value * Math.Sin(startAngle + sweep * Math.PI / 180.0);
				End.Z = state.End.Z;
				Radius.Value = double.NaN;
				ResolveCenter(state, def);
				ComputeArcLength(drawCircle: true);
			}

			/// <summary>
			/// The radius field holds the sweep in degrees; its sign sets the direction and the
			/// radius becomes chord ÷ (2·sin(|sweep|/2)), so a chord of 14.14 with sweep 90 gives
			/// 14.14 ÷ (2 × 0.7071) = 10.
			/// </summary>
			private void ArcFromTargetAngle(StartState state, ncMachineDef def)
			{
				double sweep = Radius.Value;
				if (sweep > 0.0)
				{
					MoveType = ncMove.MoveType.CircularCCW;
				}
				else
				{
					MoveType = ncMove.MoveType.CircularCW;
				}
				double chord = Math.Sqrt(Math.Pow(state.End.X - End.X, 2.0) + Math.Pow(state.End.Y - End.Y, 2.0));
				Radius.Value = chord / (2.0 * Math.Sin(Math.Abs(sweep) / 2.0 * Math.PI / 180.0));
				ResolveCenter(state, def);
				ComputeArcLength(drawCircle: true);
			}

			/// <summary>
			/// Settles the move's end bevel from its own and the modal values: given angles become
			/// radians plus the definition's offsets and turn modal, missing ones take the modal
			/// values, and a Default mode takes the modal mode while any other becomes modal.
			/// Tangent points B across the path; Locked makes this move Tangent and leaves Applied
			/// in the state for ProcessBlocks to patch with the next move's direction; Override
			/// makes it Pending at the modal B angle.
			/// </summary>
			private void ApplyBevel(ref StartState state, ncMachineDef def)
			{
				if (!double.IsNaN(BevelEnd.AngleB))
				{
					BevelEnd.AngleB = BevelEnd.AngleB * def.ConversionFactorAngle * Math.PI / 180.0 + def.BevelAngleBOffset * Math.PI / 180.0;
					state.BevelEnd.AngleB = BevelEnd.AngleB;
				}
				else
				{
					BevelEnd.AngleB = state.BevelEnd.AngleB;
				}
				if (!double.IsNaN(BevelEnd.AngleA))
				{
					BevelEnd.AngleA = BevelEnd.AngleA * def.ConversionFactorAngle * Math.PI / 180.0 + def.BevelAngleAOffset * Math.PI / 180.0;
					state.BevelEnd.AngleA = BevelEnd.AngleA;
				}
				else
				{
					BevelEnd.AngleA = state.BevelEnd.AngleA;
				}
				if (BevelEnd.Mode != BevelState.BevelMode.Default)
				{
					state.BevelEnd.Mode = BevelEnd.Mode;
				}
				else
				{
					BevelEnd.Mode = state.BevelEnd.Mode;
				}
				switch (BevelEnd.Mode)
				{
					case BevelState.BevelMode.Tangent:
						if (MoveType == ncMove.MoveType.Rapid || MoveType == ncMove.MoveType.Linear)
						{
							// A line along +X gives π/2.
							BevelEnd.AngleB = Math.Atan2(End.Y - state.End.Y, End.X - state.End.X) + Math.PI / 2.0;
						}
						else if (MoveType == ncMove.MoveType.CircularCW)
						{
							BevelEnd.AngleB = Math.Atan2(End.Y - ArcCenter.Y, End.X - ArcCenter.X);
						}
						else if (MoveType == ncMove.MoveType.CircularCCW)
						{
							BevelEnd.AngleB = Math.Atan2(ArcCenter.Y - End.Y, ArcCenter.X - End.X);
						}
						state.BevelEnd.Mode = BevelState.BevelMode.Tangent;
						break;
					case BevelState.BevelMode.Locked:
						BevelEnd.Mode = BevelState.BevelMode.Tangent;
						state.BevelEnd.Mode = BevelState.BevelMode.Applied;
						break;
					case BevelState.BevelMode.Override:
						BevelEnd.Mode = BevelState.BevelMode.Pending;
						BevelEnd.AngleB = state.BevelEnd.AngleB;
						state.BevelEnd.Mode = BevelState.BevelMode.Tangent;
						break;
				}
				BevelEnd.Locked = state.BevelEnd.Locked;
			}

			/// <summary>
			/// Measures a possibly helical arc: start and end radii are projected into the plane at
			/// the start height, and a frame with X along the start radius and Z along the plane
			/// normal puts the start at angle 0. Length = |turns|·√((2πr)² + (h/turns)²), that is
			/// √(arc length² + h²): radius 5 and a quarter turn give 7.854 with height 0 and
			/// √(7.854² + 9) ≈ 8.407 with height 3.
			/// </summary>
			private void ComputeArcLength(bool drawCircle = true)
			{
				double height = 0.0;
				Vector startRadius = new Vector(ArcCenter, Start);
				Vector endRadius = new Vector(ArcCenter, End);
				Vector normal = new Vector();
				if (WorkPlane == ncMove.WorkingPlane.XY)
				{
					height = Start.Z - End.Z;
					startRadius = new Vector(new VectorExpression(ArcCenter.X, ArcCenter.Y, Start.Z), Start);
					endRadius = new Vector(new VectorExpression(ArcCenter.X, ArcCenter.Y, Start.Z), new VectorExpression(End.X, End.Y, Start.Z));
				}
				else if (WorkPlane == ncMove.WorkingPlane.XZ)
				{
					height = Start.Y - End.Y;
					startRadius = new Vector(new VectorExpression(ArcCenter.X, Start.Y, ArcCenter.Z), Start);
					endRadius = new Vector(new VectorExpression(ArcCenter.X, Start.Y, ArcCenter.Z), new VectorExpression(End.X, Start.Y, End.Z));
				}
				else if (WorkPlane == ncMove.WorkingPlane.YZ)
				{
					height = Start.X - End.X;
					startRadius = new Vector(new VectorExpression(Start.X, ArcCenter.Y, ArcCenter.Z), Start);
					endRadius = new Vector(new VectorExpression(Start.X, ArcCenter.Y, ArcCenter.Z), new VectorExpression(Start.X, End.Y, End.Z));
				}
				else if (WorkPlane == ncMove.WorkingPlane.CUSTOM)
				{
					normal = new Vector(CustomPlane);
				}
				double[,] rotation = new double[3, 3]
				{
				{ 1.0, 0.0, 0.0 },
				{ 0.0, 1.0, 0.0 },
				{ 0.0, 0.0, 1.0 }
				};
				if (WorkPlane == ncMove.WorkingPlane.XY)
				{
					normal = new Vector(new VectorExpression(0.0, 0.0, 0.0), new VectorExpression(0.0, 0.0, 1.0));
				}
				else if (WorkPlane == ncMove.WorkingPlane.XZ)
				{
					normal = new Vector(new VectorExpression(0.0, 0.0, 0.0), new VectorExpression(0.0, 1.0, 0.0));
				}
				else if (WorkPlane == ncMove.WorkingPlane.YZ)
				{
					normal = new Vector(new VectorExpression(0.0, 0.0, 0.0), new VectorExpression(1.0, 0.0, 0.0));
				}
				if (Vector.Magnitude(Vector.Normalize(normal)) != 0.0)
				{
					Vector axisX = Vector.Normalize(startRadius);
					Vector axisZ = Vector.Normalize(normal);
					// A normal whose components sum to a negative value is flipped; the fixed
					// plane normals used here are never flipped.
					double orientation = Vector.Dot(new Vector(new VectorExpression(1.0, 1.0, 1.0)), normal);
					if (orientation < 0.0)
					{
						axisZ = Vector.Scale(axisZ, -1.0);
					}
					Vector axisY = Vector.Cross(axisZ, axisX);
					rotation[0, 0] = axisX.X;
					rotation[0, 1] = axisX.Y;
					rotation[0, 2] = axisX.Z;
					rotation[1, 0] = axisY.X;
					rotation[1, 1] = axisY.Y;
					rotation[1, 2] = axisY.Z;
					rotation[2, 0] = axisZ.X;
					rotation[2, 1] = axisZ.Y;
					rotation[2, 2] = axisZ.Z;
				}
				else
				{
					Length = 0.0;
				}
				Vector localStart = Vector.Transform(rotation, startRadius);
				Vector localEnd = Vector.Transform(rotation, endRadius);
				double radius = Vector.Magnitude(localStart);
				double startAngle = Math.Atan2(localStart.Y, localStart.X);
				double endAngle = Math.Atan2(localEnd.Y, localEnd.X);
				// An end at angle 0 means a full circle of ±2π by direction, an end at π becomes
				// −π for clockwise and π otherwise, and other clockwise ends are made negative and
				// counter-clockwise ones positive, so a clockwise end at π/2 becomes −3π/2, three
				// quarters of a turn.
				if (Math.Abs(endAngle) < 1E-06)
				{
					if (MoveType == ncMove.MoveType.CircularCW)
					{
						endAngle = -2.0 * Math.PI;
					}
					else
					{
						endAngle = 2.0 * Math.PI;
					}
				}
				else if (Math.Abs(endAngle - Math.PI) < 1E-06)
				{
					if (MoveType == ncMove.MoveType.CircularCW)
					{
						endAngle = 0.0 - Math.PI;
					}
					else
					{
						endAngle = Math.PI;
					}
				}
				else if (MoveType == ncMove.MoveType.CircularCW)
				{
					if (endAngle > 0.0)
					{
						endAngle -= 2.0 * Math.PI;
					}
				}
				else if (endAngle < 0.0)
				{
					endAngle += 2.0 * Math.PI;
				}
				double turns = (endAngle - startAngle) / 2.0 / Math.PI;
				Length = Math.Abs(turns * Math.Sqrt(Math.Pow(2.0 * Math.PI * radius, 2.0) + Math.Pow(height / turns, 2.0)));
				// Zero turns make the formula NaN, and the length is then 0.
				if (double.IsNaN(Length))
				{
					Length = 0.0;
				}
			}
		}

		/// <summary>
		/// SetHome stores the current position as home, GoHome rapids there, and GoViaPoint first
		/// rapids to ViaPoint with EndPoint as its angles.
		/// </summary>
		internal class HomeCommand : BlockItem
		{
			internal enum HomeAction
			{
				SetHome,
				GoHome,
				GoViaPoint
			}

			internal HomeAction Action;
			internal VectorExpression ViaPoint = new VectorExpression();
			internal VectorExpression EndPoint = new VectorExpression();

			internal HomeCommand(int line, int block, HomeAction action)
			{
				Kind = CommandKind.Home;
				Line = line;
				Block = block;
				Action = action;
				ViaPoint = new VectorExpression();
				EndPoint = new VectorExpression();
			}
		}

		/// <summary>
		/// Feed and speed in program units, NaN when not given; Direction can force the sign of the
		/// modal feed.
		/// </summary>
		internal class FeedSpeedCommand : BlockItem
		{
			internal enum FeedDirection
			{
				Unchanged,
				Positive,
				Negative
			}

			internal ValueExpression Feed;
			internal FeedDirection Direction;
			internal ValueExpression Speed;

			internal FeedSpeedCommand(int line, int block, ValueExpression feed, ValueExpression speed, ValueExpression unused, FeedDirection direction = FeedDirection.Unchanged)
			{
				Kind = CommandKind.FeedSpeed;
				Line = line;
				Block = block;
				Feed = feed;
				Direction = direction;
				Speed = speed;
			}
		}

		/// <summary>
		/// Either clears the reference shift or sets it from the tilt coordinates and angles, NaN
		/// components leaving their axis alone.
		/// </summary>
		internal class TiltCommand : BlockItem
		{
			internal bool ClearTilt = false;
			internal VectorExpression TiltVector = new VectorExpression();
			internal VectorExpression TiltAngles = new VectorExpression();

			internal TiltCommand(int line, int block, bool clearTilt = false)
			{
				Kind = CommandKind.TiltOffset;
				Line = line;
				Block = block;
				TiltVector = new VectorExpression();
				TiltAngles = new VectorExpression();
				ClearTilt = clearTilt;
			}
		}

		/// <summary>
		/// Values for offset table 0 in program units and degrees; NaN components leave the table's
		/// value.
		/// </summary>
		internal class OffsetSetCommand : BlockItem
		{
			internal VectorExpression XyzOffset = new VectorExpression();
			internal VectorExpression AbcOffset = new VectorExpression();

			internal OffsetSetCommand(int line, int block)
			{
				Kind = CommandKind.OffsetTable;
				Line = line;
				Block = block;
				XyzOffset = new VectorExpression();
				AbcOffset = new VectorExpression();
			}
		}

		internal class OffsetIndexCommand : BlockItem
		{
			internal int Index;
			internal VectorExpression Position;
			internal VectorExpression Angles;

			internal OffsetIndexCommand(int line, int block)
			{
				Kind = CommandKind.OffsetTable;
				Line = line;
				Block = block;
				Index = -1;
				Position = new VectorExpression();
				Angles = new VectorExpression();
			}
		}

		/// <summary>
		/// Index of the table to switch on; ProcessBlocks accepts 1 up to the last table.
		/// </summary>
		internal class OffsetSelectCommand : BlockItem
		{
			internal int Index;

			internal OffsetSelectCommand(int line, int block, int index)
			{
				Kind = CommandKind.OffsetSelect;
				Line = line;
				Block = block;
				Index = index;
			}
		}

		/// <summary>
		/// Defaults leave geometry unchanged: factors of 1 about the origin.
		/// </summary>
		internal class ScaleCommand : BlockItem
		{
			internal VectorExpression Scale;
			internal VectorExpression Origin;

			internal ScaleCommand(int line, int block)
			{
				Kind = CommandKind.Scale;
				Line = line;
				Block = block;
				Scale = new VectorExpression(1.0, 1.0, 1.0);
				Origin = new VectorExpression(0.0, 0.0, 0.0);
			}
		}

		/// <summary>
		/// Defaults to no rotation about the origin; the angle is in program angle units.
		/// </summary>
		internal class RotationCommand : BlockItem
		{
			internal ValueExpression Angle;
			internal VectorExpression Center;

			internal RotationCommand(int line, int block)
			{
				Kind = CommandKind.Rotation;
				Line = line;
				Block = block;
				Angle = new ValueExpression(0.0);
				Center = new VectorExpression(0.0, 0.0, 0.0);
			}
		}

		/// <summary>
		/// Name matches a child block; RepeatCount defaults to one run and may be an expression.
		/// </summary>
		internal class SubProgramCallCommand : BlockItem
		{
			internal string Name;
			internal ValueExpression RepeatCount;

			internal SubProgramCallCommand(int line, int block)
			{
				Kind = CommandKind.SubProgramCall;
				Line = line;
				Block = block;
				Name = string.Empty;
				RepeatCount = new ValueExpression(1.0);
			}
		}

		internal class ProgramCommand : BlockItem
		{
			internal string ProgramName;

			internal ProgramCommand(int line, int block)
			{
				Kind = CommandKind.ProgramCall;
				Line = line;
				Block = block;
				ProgramName = StringTable.Text293();
			}
		}

		/// <summary>
		/// The number becomes the modal tool copied into following moves.
		/// </summary>
		internal class ToolChangeCommand : BlockItem
		{
			internal int ToolNumber;

			internal ToolChangeCommand(int line, int block, int toolNumber)
			{
				Kind = CommandKind.ToolChange;
				Line = line;
				Block = block;
				ToolNumber = toolNumber;
			}
		}

		/// <summary>
		/// Stock bounds in program units; NaN components keep the stock's current bounds.
		/// </summary>
		internal class ReferenceAreaCommand : BlockItem
		{
			internal VectorExpression Min;
			internal VectorExpression Max;

			internal ReferenceAreaCommand(int line, int block)
			{
				Kind = CommandKind.WorkArea;
				Line = line;
				Block = block;
				Min = new VectorExpression();
				Max = new VectorExpression();
			}
		}

		internal class DepthCutCommand : BlockItem
		{
			internal ValueExpression Depth;

			internal DepthCutCommand(int line, int block, ValueExpression depth)
			{
				Kind = CommandKind.DepthCut;
				Line = line;
				Block = block;
				Depth = depth;
			}
		}

		/// <summary>
		/// Value is set directly or from Formula when the item runs; a null Value with no formula
		/// leaves the variables unchanged.
		/// </summary>
		internal class VariableCommand : BlockItem
		{
			internal string VariableName;
			internal object Value;
			internal string Formula;

			internal VariableCommand(int line, int block)
			{
				Kind = CommandKind.VariableSet;
				VariableName = string.Empty;
				Formula = string.Empty;
				Line = line;
				Block = block;
			}

			/// <summary>
			/// Returns 0 for an empty formula or when evaluation throws, so a bad formula does not
			/// stop the walk.
			/// </summary>
			internal double Evaluate(List<ncVar> variables)
			{
				double result = 0.0;
				if (Formula != string.Empty)
				{
					try
					{
						result = EvaluateExpression(Formula, variables);
					}
					catch
					{
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Angles in program angle units, NaN when not given; Persistent becomes the modal Locked
		/// flag.
		/// </summary>
		internal class BevelCommand : BlockItem
		{
			internal double AngleA;
			internal double AngleB;
			internal BevelState.BevelMode Mode;
			internal bool Persistent;

			internal BevelCommand(int line, int block)
			{
				Kind = CommandKind.BevelAngle;
				Line = line;
				Block = block;
				AngleA = double.NaN;
				AngleB = double.NaN;
				Mode = BevelState.BevelMode.Default;
				Persistent = false;
			}
		}

		/// <summary>
		/// Angle, NaN unless given, is the target bevel A angle spread over the sub-program's
		/// moves.
		/// </summary>
		internal class NamedSubProgramCommand : BlockItem
		{
			internal string Name;
			internal double Angle;

			internal NamedSubProgramCommand(int line, int block, string name)
			{
				Kind = CommandKind.NamedSubProgram;
				Line = line;
				Block = block;
				Name = name;
				Angle = double.NaN;
			}
		}

		/// <summary>
		/// Count is the block number to jump back to, given as a number or an expression.
		/// </summary>
		internal class LoopCommand : BlockItem
		{
			internal ValueExpression Count;

			internal LoopCommand(int line, int block, int count)
			{
				Kind = CommandKind.Loop;
				Line = line;
				Block = block;
				Count = new ValueExpression(count);
			}

			internal LoopCommand(int line, int block, string count)
			{
				Kind = CommandKind.Loop;
				Line = line;
				Block = block;
				Count = new ValueExpression(count);
			}
		}

		/// <summary>
		/// Text is compared with a program-switch target to end skipping.
		/// </summary>
		internal class CommentCommand : BlockItem
		{
			internal string Text;

			internal CommentCommand(int line, int block, string text)
			{
				Kind = CommandKind.Comment;
				Line = line;
				Block = block;
				Text = text;
			}
		}

		/// <summary>
		/// Target is the comment text that a program switch skips to.
		/// </summary>
		internal class ProgramCallCommand : BlockItem
		{
			internal string Target;

			internal ProgramCallCommand(int line, int block, string target)
			{
				Kind = CommandKind.ProgramSwitch;
				Line = line;
				Block = block;
				Target = target;
			}
		}

		/// <summary>
		/// Expressions and Labels are parallel lists; ProcessBlocks handles the ForEachLabel and
		/// WhileTrue kinds, and the others do nothing.
		/// </summary>
		internal class ConditionCommand : BlockItem
		{
			internal enum ConditionKind
			{
				ForEachLabel,
				ForEachValue,
				IfTrue,
				IfFalse,
				WhileTrue,
				WhileFalse
			}

			internal ConditionKind ConditionType;
			internal List<string> Expressions;
			internal List<string> Labels;

			internal ConditionCommand(int line, int block, ConditionKind kind)
			{
				Kind = CommandKind.ConditionalJump;
				Line = line;
				Block = block;
				ConditionType = kind;
				Expressions = new List<string>();
				Labels = new List<string>();
			}

			/// <summary>
			/// True only when the expression evaluates to exactly 1.0; an empty expression, any
			/// other value or a failing evaluation gives false.
			/// </summary>
			internal bool EvaluateCondition(string expression, List<ncVar> variables)
			{
				if (expression != string.Empty)
				{
					try
					{
						if (EvaluateExpression(expression, variables) == 1.0)
						{
							return true;
						}
						return false;
					}
					catch
					{
					}
				}
				return false;
			}
		}

		/// <summary>
		/// A number that may come from an expression: Source holds the text and Value the last
		/// result, with NaN meaning not given.
		/// </summary>
		internal class ValueExpression
		{
			internal string Source;
			internal double Value;

			internal ValueExpression()
			{
				Value = double.NaN;
				Source = string.Empty;
			}

			internal ValueExpression(double value)
			{
				Value = value;
				Source = string.Empty;
			}

			internal ValueExpression(string source)
			{
				Value = double.NaN;
				Source = source;
			}

			internal ValueExpression(double value, string source)
			{
				Value = value;
				Source = source;
			}

			/// <summary>
			/// Re-evaluates Source with the given variables; with no source, or when evaluation
			/// throws, Value keeps what it had.
			/// </summary>
			internal void Resolve(List<ncVar> variables)
			{
				if (Source != string.Empty)
				{
					try
					{
						Value = EvaluateExpression(Source, variables);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// A point whose axes may each come from an expression; NaN marks an axis not programmed,
		/// and the Relative flags mark axes that add to the previous position whatever the modal
		/// mode.
		/// </summary>
		internal class VectorExpression
		{
			internal double X;
			internal double Y;
			internal double Z;
			internal string XExpression;
			internal string YExpression;
			internal string ZExpression;
			internal bool XRelative;
			internal bool YRelative;
			internal bool ZRelative;

			internal VectorExpression()
			{
				X = double.NaN;
				Y = double.NaN;
				Z = double.NaN;
				XExpression = string.Empty;
				YExpression = string.Empty;
				ZExpression = string.Empty;
				XRelative = false;
				YRelative = false;
				ZRelative = false;
			}

			internal VectorExpression(double x, double y, double z)
			{
				X = x;
				Y = y;
				Z = z;
				XExpression = string.Empty;
				YExpression = string.Empty;
				ZExpression = string.Empty;
				XRelative = false;
				YRelative = false;
				ZRelative = false;
			}

			/// <summary>
			/// Every field is a value or a string, so the memberwise copy is independent.
			/// </summary>
			internal VectorExpression Clone()
			{
				return (VectorExpression)MemberwiseClone();
			}

			internal void ResolveX(List<ncVar> variables)
			{
				if (XExpression != string.Empty)
				{
					try
					{
						X = EvaluateExpression(XExpression, variables);
					}
					catch
					{
					}
				}
			}

			internal void ResolveY(List<ncVar> variables)
			{
				if (YExpression != string.Empty)
				{
					try
					{
						Y = EvaluateExpression(YExpression, variables);
					}
					catch
					{
					}
				}
			}

			internal void ResolveZ(List<ncVar> variables)
			{
				if (ZExpression != string.Empty)
				{
					try
					{
						Z = EvaluateExpression(ZExpression, variables);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Plain 3D vector for the geometry in ComputeArcLength, the compensation pass and the
		/// intersection search; the two-argument constructors give the vector from the first point
		/// to the second.
		/// </summary>
		internal class Vector
		{
			internal double X;
			internal double Y;
			internal double Z;

			internal Vector()
			{
				X = 0.0;
				Y = 0.0;
				Z = 0.0;
			}

			internal Vector(double value)
			{
				X = value;
				Y = value;
				Z = value;
			}

			internal Vector(double x, double y, double z)
			{
				X = x;
				Y = y;
				Z = z;
			}

			internal Vector(ncCoord point)
			{
				X = point.X;
				Y = point.Y;
				Z = point.Z;
			}

			internal Vector(ncCoord from, ncCoord to)
			{
				X = to.X - from.X;
				Y = to.Y - from.Y;
				Z = to.Z - from.Z;
			}

			internal Vector(VectorExpression point)
			{
				X = point.X;
				Y = point.Y;
				Z = point.Z;
			}

			internal Vector(VectorExpression from, VectorExpression to)
			{
				X = to.X - from.X;
				Y = to.Y - from.Y;
				Z = to.Z - from.Z;
			}

			/// <summary>
			/// Divides by the magnitude, so a zero vector gives NaN components.
			/// </summary>
			internal static Vector Normalize(Vector vector)
			{
				Vector result = new Vector();
				double length = Magnitude(vector);
				result.X = vector.X / length;
				result.Y = vector.Y / length;
				result.Z = vector.Z / length;
				return result.Clone();
			}

			internal static Vector Scale(Vector vector, double factor)
			{
				Vector result = new Vector();
				result.X = vector.X * factor;
				result.Y = vector.Y * factor;
				result.Z = vector.Z * factor;
				return result.Clone();
			}

			internal static Vector Add(Vector first, Vector second)
			{
				Vector result = new Vector();
				result.X = first.X + second.X;
				result.Y = first.Y + second.Y;
				result.Z = first.Z + second.Z;
				return result.Clone();
			}

			internal static double Magnitude(Vector vector)
			{
				return Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
			}

			internal static double Dot(Vector first, Vector second)
			{
				return first.X * second.X + first.Y * second.Y + first.Z * second.Z;
			}

			internal static Vector Cross(Vector first, Vector second)
			{
				Vector result = new Vector();
				result.X = first.Y * second.Z - first.Z * second.Y;
				result.Y = (0.0 - first.X) * second.Z + first.Z * second.X;
				result.Z = first.X * second.Y - first.Y * second.X;
				return result.Clone();
			}

			/// <summary>
			/// Multiplies by a 3×3 matrix whose rows are the new axes, which gives ComputeArcLength
			/// coordinates in the arc's own frame.
			/// </summary>
			internal static Vector Transform(double[,] matrix, Vector vector)
			{
				Vector result = new Vector();
				result.X = matrix[0, 0] * vector.X + matrix[0, 1] * vector.Y + matrix[0, 2] * vector.Z;
				result.Y = matrix[1, 0] * vector.X + matrix[1, 1] * vector.Y + matrix[1, 2] * vector.Z;
				result.Z = matrix[2, 0] * vector.X + matrix[2, 1] * vector.Y + matrix[2, 2] * vector.Z;
				return result.Clone();
			}

			internal Vector Clone()
			{
				return (Vector)MemberwiseClone();
			}
		}

		internal class Matrix3
		{
			/// <summary>
			/// 3×3 determinant by the rule of Sarrus.
			/// </summary>
			internal static double Determinant(double[,] m)
			{
				return m[0, 0] * m[1, 1] * m[2, 2] + m[0, 1] * m[1, 2] * m[2, 0] + m[0, 2] * m[1, 0] * m[2, 1] - m[0, 2] * m[1, 1] * m[2, 0] - m[0, 1] * m[1, 0] * m[2, 2] - m[0, 0] * m[1, 2] * m[2, 1];
			}

			/// <summary>
			/// Inverse as the adjugate divided by the determinant; a singular matrix gives infinite
			/// or NaN entries.
			/// </summary>
			internal static double[,] Inverse(double[,] m)
			{
				double[,] inverse = new double[3, 3];
				double determinant = Determinant(m);
				inverse[0, 0] = (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) / determinant;
				inverse[0, 1] = (0.0 - (m[0, 1] * m[2, 2] - m[0, 2] * m[2, 1])) / determinant;
				inverse[0, 2] = (m[0, 1] * m[1, 2] - m[0, 2] * m[1, 1]) / determinant;
				inverse[1, 0] = (0.0 - (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])) / determinant;
				inverse[1, 1] = (m[0, 0] * m[2, 2] - m[0, 2] * m[2, 0]) / determinant;
				inverse[1, 2] = (0.0 - (m[0, 0] * m[1, 2] - m[0, 2] * m[1, 0])) / determinant;
				inverse[2, 0] = (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]) / determinant;
				inverse[2, 1] = (0.0 - (m[0, 0] * m[2, 1] - m[0, 1] * m[2, 0])) / determinant;
				inverse[2, 2] = (m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) / determinant;
				return inverse;
			}
		}

		/// <summary>
		/// Run-wide control state: the expression evaluator, the loop counter shared by Loop and
		/// WhileTrue, the pending block-number target (0 for none, int.MaxValue after a program
		/// end) and the pending comment marker.
		/// </summary>
		private class MachineState
		{
			internal Evaluator Evaluator;

			internal int LoopCount;
			internal int StopAt;
			internal string CurrentMarker;

			/// <summary>
			/// Caps the loop jumps and while passes of one run, so a program that would loop
			/// forever stops after 999999 of them.
			/// </summary>
			internal int MaxLoops = 999999;
			internal MachineState(double angleFactor)
			{
				Evaluator = new Evaluator(angleFactor, 1E-06);
				LoopCount = 0;
				StopAt = 0;
				CurrentMarker = StringTable.Text0();
			}
		}

		/// <summary>
		/// Static, so one instance serves every builder and expression evaluation; Run replaces it,
		/// and EvaluateExpression needs it set.
		/// </summary>
		private static MachineState machineState;

		/// <summary>
		/// Runs the builder, hands back its stock through ref and gives each move a fresh GUID
		/// string as its identity.
		/// </summary>
		internal static List<ncMove> BuildMoves(MoveBuilder builder, ncMachineDef def, ref ncStock stock)
		{
			MoveBuilder result = builder.Run(def);
			stock = result.Stock;
			foreach (ncMove move in result.Moves)
			{
				move.MoveGuid = Guid.NewGuid().ToString();
			}
			return result.Moves;
		}

		/// <summary>
		/// Two passes. The first sets each move's kinematic offset along the tool axis (tool height
		/// plus holder height, signed by axis direction) and its radius offset by material side,
		/// looking the tool up only when the number changes. The second works out where offset
		/// paths of neighbouring XY moves meet, as start and end parameters along each move.
		/// </summary>
		internal static void ApplyToolCompensation(ref List<ncMove> moves, List<ncTool> tools)
		{
			int currentTool = -1;
			double radius = 0.0;
			double[] offset = new double[3];

			for (int index = 0; index < moves.Count; index++)
			{
				// Starting at −1 triggers a lookup for the first move unless it carries tool −1.
				if (moves[index].ToolNb != currentTool)
				{
					currentTool = moves[index].ToolNb;
					ncTool tool = tools.Find((ncTool t) => t.Nb == currentTool);
					// A missing tool, or one of type 0, gives no compensation.
					if (tool != null)
					{
						if (tool.Type != 0)
						{
							radius = tool.RadiusComp;
							ncHolder holder = tool.Holder;
							switch (tool.Axis)
							{
								// InvZ with tool height 50 and holder height 20 gives (0, 0, −70).
								case ncTool.ToolAxis.InvX:
									offset = new double[3]
									{
										0.0 - tool.HeightComp,
										0.0,
										0.0
									};
									if (holder != null)
									{
										offset[0] -= holder.HeightComp;
									}
									break;
								case ncTool.ToolAxis.X:
									offset = new double[3]
									{
										tool.HeightComp,
										0.0,
										0.0
									};
									if (holder != null)
									{
										offset[0] += holder.HeightComp;
									}
									break;
								case ncTool.ToolAxis.InvY:
									offset = new double[3]
									{
										0.0,
										0.0 - tool.HeightComp,
										0.0
									};
									if (holder != null)
									{
										offset[1] -= holder.HeightComp;
									}
									break;
								case ncTool.ToolAxis.Y:
									offset = new double[3]
									{
										0.0,
										tool.HeightComp,
										0.0
									};
									if (holder != null)
									{
										offset[1] += holder.HeightComp;
									}
									break;
								case ncTool.ToolAxis.InvZ:
									offset = new double[3]
									{
										0.0,
										0.0,
										0.0 - tool.HeightComp
									};
									if (holder != null)
									{
										offset[2] -= holder.HeightComp;
									}
									break;
								case ncTool.ToolAxis.Z:
									offset = new double[3]
									{
										0.0,
										0.0,
										tool.HeightComp
									};
									if (holder != null)
									{
										offset[2] += holder.HeightComp;
									}
									break;
							}
						}
						else
						{
							radius = 0.0;
							offset = new double[3];
						}
					}
					else
					{
						radius = 0.0;
						offset = new double[3];
					}
				}
				moves[index].KinCompensation.X = offset[0];
				moves[index].KinCompensation.Y = offset[1];
				moves[index].KinCompensation.Z = offset[2];
				// Left of the path gives a negative offset and right a positive one; moves with no
				// side keep their existing RadiusOffset.
				if (moves[index].MatSide == ncMove.MaterialSide.Left)
				{
					moves[index].RadiusOffset = 0.0 - radius;
				}
				else if (moves[index].MatSide == ncMove.MaterialSide.Right)
				{
					moves[index].RadiusOffset = radius;
				}
				// Records the offset the previous move ended with as this move's starting offset.
				if (index > 0)
				{
					moves[index].RadiusOffset0 = moves[index - 1].RadiusOffset;
				}
			}
			for (int i = 0; i < moves.Count; i++)
			{
				// Rapids carry no compensation and run whole, and the move after a rapid starts
				// uncompensated at its beginning.
				if (moves[i].Type == ncMove.MoveType.Rapid)
				{
					moves[i].StartParameter = 0.0;
					moves[i].EndParameter = 1.0;
					moves[i].RadiusOffset0 = 0.0;
					moves[i].RadiusOffset = 0.0;
					if (i + 1 < moves.Count)
					{
						moves[i + 1].StartParameter = 0.0;
						moves[i + 1].RadiusOffset0 = 0.0;
					}
				}
				else if (i + 1 < moves.Count)
				{
					// Junctions that need no solving end the move at 1: before a rapid, at a plane
					// change, with no material side or with a zero offset.
					if (moves[i + 1].Type == ncMove.MoveType.Rapid || moves[i + 1].WorkPlane != moves[i].WorkPlane || moves[i].MatSide == ncMove.MaterialSide.None || Math.Abs(moves[i].RadiusOffset) < 1E-09)
					{
						moves[i].EndParameter = 1.0;
						continue;
					}
					// Only the XY plane is solved; for moves in other planes EndParameter is not
					// set here.
					if (moves[i].WorkPlane == ncMove.WorkingPlane.XY)
					{
						Vector direction;
						// Tangents at the junction: for arcs the radius at the end (this move) or
						// start (next move) turned by 90° according to direction and scaled to the
						// move's length; for lines the chord, flattened to XY.
						if (moves[i].Type == ncMove.MoveType.CircularCCW)
						{
							direction = new Vector(moves[i].C, moves[i].P);
							direction = new Vector(0.0 - direction.Y, direction.X, 0.0);
							direction = Vector.Scale(direction, moves[i].Length / Vector.Magnitude(direction));
						}
						else if (moves[i].Type == ncMove.MoveType.CircularCW)
						{
							direction = new Vector(moves[i].C, moves[i].P);
							direction = new Vector(direction.Y, 0.0 - direction.X, 0.0);
							direction = Vector.Scale(direction, moves[i].Length / Vector.Magnitude(direction));
						}
						else
						{
							direction = new Vector(moves[i].P0, moves[i].P);
							direction.Z = 0.0;
						}
						Vector nextDirection;
						if (moves[i + 1].Type == ncMove.MoveType.CircularCCW)
						{
							nextDirection = new Vector(moves[i + 1].C, moves[i + 1].P0);
							nextDirection = new Vector(0.0 - nextDirection.Y, nextDirection.X, 0.0);
							nextDirection = Vector.Scale(nextDirection, moves[i + 1].Length / Vector.Magnitude(nextDirection));
						}
						else if (moves[i + 1].Type == ncMove.MoveType.CircularCW)
						{
							nextDirection = new Vector(moves[i + 1].C, moves[i + 1].P0);
							nextDirection = new Vector(nextDirection.Y, 0.0 - nextDirection.X, 0.0);
							nextDirection = Vector.Scale(nextDirection, moves[i + 1].Length / Vector.Magnitude(nextDirection));
						}
						else
						{
							nextDirection = new Vector(moves[i + 1].P0, moves[i + 1].P);
						}
						nextDirection.Z = 0.0;
						// Offset points: this move's end and the next move's start, shifted
						// sideways by the offset along (dir.Y, −dir.X), which lies to the right of
						// the direction for a positive offset; direction +X with offset 1 shifts
						// by (0, −1).
						Vector endPoint = new Vector(moves[i].P);
						endPoint.X += Vector.Normalize(direction).Y * moves[i].RadiusOffset;
						endPoint.Y += -Vector.Normalize(direction).X * moves[i].RadiusOffset;
						endPoint.Z = 0.0;
						Vector nextStart = new Vector(moves[i + 1].P0);
						nextStart.X += Vector.Normalize(nextDirection).Y * moves[i + 1].RadiusOffset0;
						nextStart.Y += -Vector.Normalize(nextDirection).X * moves[i + 1].RadiusOffset0;
						nextStart.Z = 0.0;
						SolveArcParameters(direction, endPoint, nextDirection, nextStart, new Vector(endPoint.X - nextStart.X, endPoint.Y - nextStart.Y, 0.0), ref moves[i + 1].StartParameter, ref moves[i].EndParameter, moves[i].Length);
					}
				}
				else
				{
					moves[i].EndParameter = 1.0;
				}
			}
		}

		/// <summary>
		/// For moves in a non-zero kinematic mode other than bevel, and with a kinematics model,
		/// only the length changes: the move, its arcs first polygonized into 128 pieces, goes
		/// through ncFcts.PolygonizeFiveAxis, and the length becomes the sum of the resulting
		/// pieces' straight lengths. The work is done on a clone, so positions and types stay as
		/// they were.
		/// </summary>
		internal static void ApplyKinematics(ref List<ncMove> moves, ncKin kinematics)
		{
			for (int index = 0; index < moves.Count; index++)
			{
				ncMove move = moves[index].Clone();
				List<ncMove> list = new List<ncMove>();
				if (kinematics != null && move.Mode != 0 && move.Mode != ncMove.KinMode.Bevel)
				{
					switch (move.Type)
					{
						case ncMove.MoveType.Rapid:
							list = new List<ncMove>
							{
								move
							};
							break;
						case ncMove.MoveType.Linear:
							list = new List<ncMove>
							{
								move
							};
							break;
						case ncMove.MoveType.CircularCW:
						case ncMove.MoveType.CircularCCW:
						case ncMove.MoveType.CircularAPT:
							list = ncFcts.PolygonizeArc(move, 128, false);
							break;
					}
					list = ncFcts.PolygonizeFiveAxis(list, kinematics, 128, false);
					moves[index].Length = 0.0;
					for (int i = 0; i < list.Count; i++)
					{
						moves[index].Length += Math.Sqrt(Math.Pow(list[i].P.X - list[i].P0.X, 2.0) + Math.Pow(list[i].P.Y - list[i].P0.Y, 2.0) + Math.Pow(list[i].P.Z - list[i].P0.Z, 2.0));
					}
				}
			}
		}

		/// <summary>
		/// Splits a move into count equal straight parts, interpolating positions and angles
		/// linearly: X 0 to 8 in 4 parts gives 0–2, 2–4, 4–6 and 6–8. Other fields are cloned from
		/// the move, and count 0 gives an empty list.
		/// </summary>
		internal static List<ncMove> Subdivide(ncMove move, int count)
		{
			double stepX = (move.P.X - move.P0.X) / count;
			double stepY = (move.P.Y - move.P0.Y) / count;
			double stepZ = (move.P.Z - move.P0.Z) / count;
			double stepA = (move.A.X - move.A0.X) / count;
			double stepB = (move.A.Y - move.A0.Y) / count;
			double stepC = (move.A.Z - move.A0.Z) / count;
			List<ncMove> list = new List<ncMove>();
			for (int i = 0; i < count; i++)
			{
				ncMove part = move.Clone();
				part.P0.X = move.P0.X + i * stepX;
				part.P0.Y = move.P0.Y + i * stepY;
				part.P0.Z = move.P0.Z + i * stepZ;
				part.P.X = move.P0.X + (i + 1) * stepX;
				part.P.Y = move.P0.Y + (i + 1) * stepY;
				part.P.Z = move.P0.Z + (i + 1) * stepZ;
				part.A0.X = move.A0.X + i * stepA;
				part.A0.Y = move.A0.Y + i * stepB;
				part.A0.Z = move.A0.Z + i * stepC;
				part.A.X = move.A0.X + (i + 1) * stepA;
				part.A.Y = move.A0.Y + (i + 1) * stepB;
				part.A.Z = move.A0.Z + (i + 1) * stepC;
				list.Add(part);
			}
			return list;
		}

		/// <summary>
		/// Accumulates time and distance along the list: each move's time is |length ÷ feed| when
		/// the feed is positive, else 0, and Progress is the elapsed share of total time in
		/// percent, set only when the total is positive. Lengths 10 and 20 at feed 100 give times
		/// 0.1 and 0.2 and progress 33.3 and 100.
		/// </summary>
		internal static void ComputeTimes(ref List<ncMove> moves)
		{
			double totalLength = 0.0;
			double totalTime = 0.0;
			foreach (ncMove item in moves)
			{
				if (item.F > 0.0)
				{
					item.MoveTime = Math.Abs(item.Length / item.F);
					totalTime += item.MoveTime;
				}
				else
				{
					item.MoveTime = 0.0;
				}
				item.ProgressTime = totalTime;
				if (double.IsNaN(item.ProgressTime))
				{
					item.ProgressTime = 0.0;
				}
				totalLength += item.Length;
				item.ProgressLength = totalLength;
			}
			if (totalTime > 0.0)
			{
				foreach (ncMove move in moves)
				{
					move.Progress = move.ProgressTime / totalTime * 100.0;
					if (double.IsNaN(move.Progress))
					{
						move.Progress = 0.0;
					}
				}
			}
		}

		/// <summary>
		/// Finds where a line from origin along direction comes closest to the path shifted by
		/// shift, keeping the hit with the smallest line parameter among linear segments and arcs
		/// polygonized into 128 pieces; rapids are not searched, parallel segments are skipped, and
		/// with no hit the zero vector is returned. It uses the same closest-point formulas as
		/// SolveArcParameters.
		/// </summary>
		private static Vector FindPathIntersection(Vector origin, Vector direction, Vector shift, List<ncMove> path)
		{
			double nearest = 1E+09;
			Vector result = new Vector();
			List<ncMove> list = new List<ncMove>();
			foreach (ncMove item in path)
			{
				if (item.Type == ncMove.MoveType.Linear)
				{
					list.Add(item.Clone());
				}
				else if (item.Type == ncMove.MoveType.CircularCCW || item.Type == ncMove.MoveType.CircularCW)
				{
					list.AddRange(ncFcts.PolygonizeArc(item, 128, false));
				}
			}
			foreach (ncMove segment in list)
			{
				Vector delta = new Vector(origin.X - segment.P0.X - shift.X, origin.Y - segment.P0.Y - shift.Y, origin.Z - segment.P0.Z - shift.Z);
				Vector segmentDirection = new Vector(segment.P.X - segment.P0.X, segment.P.Y - segment.P0.Y, segment.P.Z - segment.P0.Z);
				double dirDir = Vector.Dot(direction, direction);
				double dirSeg = Vector.Dot(direction, segmentDirection);
				double segSeg = Vector.Dot(segmentDirection, segmentDirection);
				double dirDelta = Vector.Dot(direction, delta);
				double segDelta = Vector.Dot(segmentDirection, delta);
				if (Math.Abs(dirDir * segSeg - dirSeg * dirSeg) > 1E-06)
				{
					double rayParameter = (dirSeg * segDelta - segSeg * dirDelta) / (dirDir * segSeg - dirSeg * dirSeg);
					double segmentParameter = (dirDir * segDelta - dirSeg * dirDelta) / (dirDir * segSeg - dirSeg * dirSeg);
					if (segmentParameter >= 0.0 && segmentParameter <= 1.0 && rayParameter < nearest)
					{
						nearest = rayParameter;
						result = new Vector(segment.P0.X + shift.X + segmentParameter * segmentDirection.X, segment.P0.Y + shift.Y + segmentParameter * segmentDirection.Y, segment.P0.Z + shift.Z + segmentParameter * segmentDirection.Z);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Substitutes each numeric variable's value into the text by plain name replacement in
		/// list order, formatting with the StringTable format and replacements and wrapping
		/// negative values in StringTable text, then evaluates the wrapped text with the shared
		/// evaluator. Variables whose value is not a double are left in the text, and evaluator
		/// exceptions pass to the caller, which catches them.
		/// </summary>
		private static double EvaluateExpression(string expression, List<ncVar> variables)
		{
			string text = expression;
			for (int i = 0; i < variables.Count; i++)
			{
				if (variables[i].Value.GetType() == typeof(double))
				{
					double value = (double)variables[i].Value;
					if (value < 0.0)
					{
						double magnitude = -1.0 * value;
						string formatted = magnitude.ToString(StringTable.Text2()).Replace(StringTable.Text3(), StringTable.Text4());
						text = text.Replace(variables[i].Name, StringTable.Text5() + formatted + StringTable.Text6());
					}
					else
					{
						string formatted = value.ToString(StringTable.Text2()).Replace(StringTable.Text3(), StringTable.Text4());
						text = text.Replace(variables[i].Name, formatted);
					}
				}
			}
			return machineState.Evaluator.Evaluate(StringTable.Text7() + text + StringTable.Text6());
		}

		/// <summary>
		/// Intersects the offset line through endPoint along direction with the one through
		/// nextStart along nextDirection (delta = endPoint − nextStart) by the closest-point
		/// formulas; the results are fractions of each direction vector. A meeting point before
		/// this move's end trims it to 1 + s; otherwise its end is extended by the turning angle
		/// divided by the length. Parallel lines leave both parameters as they were.
		/// </summary>
		internal static void SolveArcParameters(Vector direction, Vector endPoint, Vector nextDirection, Vector nextStart, Vector delta, ref double nextParameter, ref double currentParameter, double length)
		{
			double dirDir = Vector.Dot(direction, direction);
			double dirNext = Vector.Dot(direction, nextDirection);
			double nextNext = Vector.Dot(nextDirection, nextDirection);
			double dirDelta = Vector.Dot(direction, delta);
			double nextDelta = Vector.Dot(nextDirection, delta);
			if (Math.Abs(dirDir * nextNext - dirNext * dirNext) > 1E-06)
			{
				double currentOffset = (dirNext * nextDelta - nextNext * dirDelta) / (dirDir * nextNext - dirNext * dirNext);
				double nextOffset = (dirDir * nextDelta - dirNext * dirDelta) / (dirDir * nextNext - dirNext * dirNext);
				// A 10-long +X line followed by a +Y line with offset −1 (left): endPoint (10,1),
				// nextStart (9,0), s = −0.1 and t = 0.1, so the lines meet at (9,1), this move
				// ends at 0.9 and the next starts at 0.1.
				if (nextOffset > 0.0)
				{
					nextParameter = nextOffset;
				}
				if (currentOffset < 0.0)
				{
					currentParameter = 1.0 + currentOffset;
				}
				else
				{
					// Outer corner: with offset +1 in the same case the lines meet at (11,−1) with
					// s = 0.1 and t = −0.1, so the next start is left alone and this end becomes 1
					// + (π/2)/10 ≈ 1.157.
					double turn = Math.Acos(Vector.Dot(direction, nextDirection) / Vector.Magnitude(direction) / Vector.Magnitude(nextDirection)) / 2.0 / Math.PI;
					currentParameter = 1.0 + turn * 2.0 * Math.PI / length;
				}
			}
		}
	}
}
