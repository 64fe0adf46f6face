using System;
using System.IO;
using System.Drawing;
using System.Extended;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Texture = Microsoft.DirectX.Direct3D.Texture;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace H2UtilityToolkit.Structures
{
	/// <summary>
	/// Halo 2 Scenario BSP
	/// </summary>
	public class Sbsp
	{
		public const int HeaderSize = 588; //in scnr tags

		#region Fields
		private Map __map__;
		private int __identity__;
		private BSPDeclaration[] __bSPDeclarations__;

		private bool __loadedForRender__;
		private int __bSPIndex__;
		private List<RawBSPModelChunk> __rawBSPModelChunks__;
		private RawBSPChunk[] __rawBSPChunks__;
		private RawPermChunk[] __rawPermChunks__;
		private PermPlacement[] __permPlacements__;
		private Shad[] __shaders__;

		private Bitmap[] __bSPLtmpBitmaps__;
		private Texture[] __bSPLtmpTextures__;
		private Bitmap[] __permLtmpBitmaps__;
		private Texture[] __permLtmpTextures__;
		private Material DevMaterial;
		#endregion

		#region Properties
		public Map Map
		{
			get { return __map__; }
			set { __map__ = value; }
		}
		public int Identity
		{
			get { return __identity__; }
			set { __identity__ = value; }
		}

		public BSPDeclaration[] BSPDeclarations
		{
			get { return __bSPDeclarations__; }
			set { __bSPDeclarations__ = value; }
		}
		public bool LoadedForRender
		{
			get { return __loadedForRender__; }
			set { __loadedForRender__ = value; }
		}

		//these are used when loading Sbsp for render
		public int BSPIndex
		{
			get { return __bSPIndex__; }
			set { __bSPIndex__ = value; }
		}
		public List<RawBSPModelChunk> RawBSPModelChunks
		{
			get { return __rawBSPModelChunks__; }
			set { __rawBSPModelChunks__ = value; }
		}
		public RawBSPChunk[] RawBSPChunks
		{
			get { return __rawBSPChunks__; }
			set { __rawBSPChunks__ = value; }
		}
		public RawPermChunk[] RawPermChunks
		{
			get { return __rawPermChunks__; }
			set { __rawPermChunks__ = value; }
		}
		public PermPlacement[] PermPlacements
		{
			get { return __permPlacements__; }
			set { __permPlacements__ = value; }
		}
		public Shad[] Shaders
		{
			get { return __shaders__; }
			set { __shaders__ = value; }
		}

		//these bitmaps are loaded from bitmap RGBA pixelData
		public Bitmap[] BSPLtmpBitmaps
		{
			get { return __bSPLtmpBitmaps__; }
			set { __bSPLtmpBitmaps__ = value; }
		}
		public Texture[] BSPLtmpTextures
		{
			get { return __bSPLtmpTextures__; }
			set { __bSPLtmpTextures__ = value; }
		}
		public Bitmap[] PermLtmpBitmaps
		{
			get { return __permLtmpBitmaps__; }
			set { __permLtmpBitmaps__ = value; }
		}
		public Texture[] PermLtmpTextures
		{
			get { return __permLtmpTextures__; }
			set { __permLtmpTextures__ = value; }
		}
		#endregion

		#region Constructors
		public Sbsp(Map map, int identity)
		{
			Map = map;
			Identity = identity;
			RawBSPModelChunks = new List<RawBSPModelChunk>();
		}
		public Sbsp(Map map, int identity, BitReader br)
		{
			Map = map;
			Identity = identity;
			RawBSPModelChunks = new List<RawBSPModelChunk>();

			Read(br);
		}
		#endregion



		/// <summary>
		/// read will read a few details from sbsp tag header
		/// and find offsets for meta info and BSPLtmp associated with this sbsp
		/// </summary>
		/// <param name="br"></param>
		public void Read(BitReader br)
		{
			// If the scenario id is not in the tag list, tag 3 is used, but only when it is a
			// "scnr" tag. Otherwise nothing is read.
			int scnrIndx = Map.Tags.IndexOf(Map.Index.ScenariosID);
			if (scnrIndx == -1)
			{
				if (Map.Tags.TagsList.Length < 4) return;
				if (Map.Tags.TagsList[3].Type != "scnr") return;
				scnrIndx = 3;
			}

			//find address for all sbsp and bitm count and block offset
			int sceneOffset = Map.Tags.TagsList[scnrIndx].MetaOffset;
			br.BaseStream.Position = sceneOffset + 528;
			int structCount = br.ReadInt32();
			// The stored block pointer minus SecondaryMagic gives a file offset. Declarations are
			// 68 bytes apart from there.
			int structOffset = br.ReadInt32() - Map.Index.SecondaryMagic;

			//populate BSPDeclaration array to hold all found data
			BSPDeclarations = new BSPDeclaration[structCount];
			for (int i = 0; i < structCount; i++)
			{
				//set offset to beginning of structure
				br.BaseStream.Position = structOffset + (i * 68);

				//create new BSPDeclaration
				BSPDeclarations[i] = new BSPDeclaration();
				// DeclarationOffset is relative to the scenario meta, not to the file.
				BSPDeclarations[i].DeclarationOffset = (int)br.BaseStream.Position - sceneOffset;


				//get meta offset,size,magic and identity
				BSPDeclarations[i].MetaOffset = br.ReadInt32();
				BSPDeclarations[i].MetaSize = br.ReadInt32();
				// Magic is the stored pointer minus the file offset of the same meta, so any later
				// pointer minus Magic gives a file offset. For example, MetaOffset 4096 with a
				// stored 10240 gives Magic 6144, and a pointer of 10300 then maps to file offset
				// 4156.
				BSPDeclarations[i].Magic = br.ReadInt32() - BSPDeclarations[i].MetaOffset;
				br.BaseStream.Position += 8;

				//this identity should always be SBSP
				BSPDeclarations[i].Identity = br.ReadInt32();

				//update info in tag index
				int tagsIndex = Map.Tags.IndexOf(BSPDeclarations[i].Identity);
				// Tag list entries are kept in step with the declaration, so other code reading
				// the tag list sees the same offset and size.
				Map.Tags.TagsList[tagsIndex].MetaOffset = BSPDeclarations[i].MetaOffset;
				Map.Tags.TagsList[tagsIndex].MetaSize = BSPDeclarations[i].MetaSize;


				//get lightmap identity,
				br.BaseStream.Position += 4;
				BSPDeclarations[i].Lightmap.Identity = br.ReadInt32();

				int ltmpIndx = Map.Tags.IndexOf(BSPDeclarations[i].Lightmap.Identity);
				// A missing lightmap tag leaves Lightmap.MetaOffset at 0. ShiftPointers skips
				// entries with that value.
				if (ltmpIndx == -1) continue; //lightmap not found

				//resume offset
				br.BaseStream.Position = BSPDeclarations[i].MetaOffset + 8;

				//read meta offset,
				BSPDeclarations[i].Lightmap.MetaOffset = br.ReadInt32();

				//check for meta offset not equal to 0, happens occasionally and just means skip this part
				if (BSPDeclarations[i].Lightmap.MetaOffset == 0) continue;

				//correct meta offset id
				BSPDeclarations[i].Lightmap.MetaOffset -= BSPDeclarations[i].Magic;
				// The lightmap size is taken as running from its offset to the end of the sbsp
				// meta block. For example, a sbsp at 4096 of size 2000 ends at 6096, so a lightmap
				// at 5000 gets size 1096.
				BSPDeclarations[i].Lightmap.MetaSize = (BSPDeclarations[i].MetaOffset +
					BSPDeclarations[i].MetaSize) - BSPDeclarations[i].Lightmap.MetaOffset;

				//update info in tag index
				Map.Tags.TagsList[ltmpIndx].MetaOffset = BSPDeclarations[i].Lightmap.MetaOffset;
				Map.Tags.TagsList[ltmpIndx].MetaSize = BSPDeclarations[i].Lightmap.MetaSize;
			}
		}

		/// <summary>
		/// ShiftPointers does the exact same thing as Read, but it is used when shifting tags
		/// not an efficent metod, but works the best with common code 
		/// </summary>
		/// <param name="fs"></param>
		/// <param name="shift"></param>
		/// <param name="minOffset"></param>
		public void ShiftPointers(FileStream fs, int shift, int minOffset)
		{
			// Precondition: Read has already filled BSPDeclarations, and minOffset and shift are
			// in the same file-offset units as MetaOffset.
			BitReader br = new BitReader(fs, Endian.Little);
			BitWriter bw = new BitWriter(fs, Endian.Little);

			//find address for all sbsp and bitm count and block offset
			int scnrIndx = Map.Tags.IndexOf(Map.Index.ScenariosID);
			if (scnrIndx == -1)
			{
				if (Map.Tags.TagsList.Length < 4) return;
				if (Map.Tags.TagsList[3].Type != "scnr") return;
				scnrIndx = 3;
			}

			int sceneOffset = Map.Tags.TagsList[scnrIndx].MetaOffset;
			br.BaseStream.Position = sceneOffset + 528;
			int structCount = br.ReadInt32();
			int structOffset = br.ReadInt32() - Map.Index.SecondaryMagic;

			for (int i = 0; i < structCount; i++)
			{
				//only want to shift structures after shift place
				if (BSPDeclarations[i].MetaOffset >= minOffset)
				{
					br.BaseStream.Position = structOffset + (i * 68);

					BSPDeclarations[i].DeclarationOffset = (int)br.BaseStream.Position - sceneOffset;
					// The stream is still at the start of this 68-byte declaration, so this writes
					// the shifted MetaOffset back in place and updates the cached value in the
					// same step.
					bw.Write(BSPDeclarations[i].MetaOffset += shift);

					br.BaseStream.Position += 4;
					// Magic is recomputed against the new MetaOffset while the stored pointer
					// stays the same. Pointer minus Magic then lands on the moved meta, and every
					// conversion below depends on this new value.
					BSPDeclarations[i].Magic = br.ReadInt32() - BSPDeclarations[i].MetaOffset;

					br.BaseStream.Position += 12;

					//update info in tag index
					int tagsIndex = Map.Tags.IndexOf(BSPDeclarations[i].Identity);
					Map.Tags.TagsList[tagsIndex].MetaOffset = BSPDeclarations[i].MetaOffset;
				}

				//only want to shift structures after shift place
				if (BSPDeclarations[i].Lightmap.MetaOffset >= minOffset)
				{
					// A continue here, or at the two checks below, ends this declaration's
					// iteration, so the raw-data pointer loops for this entry are not reached
					// either.
					if (BSPDeclarations[i].Lightmap.MetaOffset == 0) continue;

					br.BaseStream.Position += 8;

					int ltmpTagsIndex = Map.Tags.IndexOf(BSPDeclarations[i].Lightmap.Identity);
					if (ltmpTagsIndex == -1) continue; //lightmap not found

					//resume offset
					br.BaseStream.Position = BSPDeclarations[i].MetaOffset + 8;
					// The lightmap pointer is read again from the sbsp meta at its new position,
					// then converted with the Magic recomputed above.
					BSPDeclarations[i].Lightmap.MetaOffset = br.ReadInt32();

					if (BSPDeclarations[i].Lightmap.MetaOffset == 0) continue;

					//correct meta offset id
					BSPDeclarations[i].Lightmap.MetaOffset -= BSPDeclarations[i].Magic;

					//update info in tag index
					Map.Tags.TagsList[ltmpTagsIndex].MetaOffset = BSPDeclarations[i].Lightmap.MetaOffset;
				}

				//read all models hdr chunks sizes and offset
				br.BaseStream.Position = BSPDeclarations[i].MetaOffset + 172;
				int count = br.ReadInt32();
				int offset = br.ReadInt32() - BSPDeclarations[i].Magic;

				for (int j = 0; j < count; j++)
				{
					br.BaseStream.Position = offset + (j * 176) + 40;
					int raw_data = br.ReadInt32();

					if (raw_data != -1)
					{
						H2UtilityToolkit.Misc.RawLocation raw_loc;
						Map.Misc.ParsePointer(ref raw_data, out raw_loc);

						// Only pointers that ParsePointer reports as RawLocation.Internal and that sit
						// at or past minOffset move. Other locations and the -1 "no data" value
						// are left untouched.
						if (raw_loc == H2UtilityToolkit.Misc.RawLocation.Internal && raw_data >= minOffset)
						{
							// br and bw both wrap fs, so stepping back 4 bytes puts the writer on
							// the pointer that was just read. ParsePointer has already changed
							// raw_data through ref, and that parsed value plus shift is what gets
							// written.
							bw.BaseStream.Position -= 4;
							bw.Write(raw_data += shift);
						}
					}
				}

				//pc sbsps contain an extra data block to store all pc indices
				br.BaseStream.Position = BSPDeclarations[i].MetaOffset + 328;
				count = br.ReadInt32();
				offset = br.ReadInt32() - BSPDeclarations[i].Magic;

				for (int j = 0; j < count; j++)
				{
					br.BaseStream.Position = offset + (j * 200) + 40;
					int raw_data = br.ReadInt32();

					if (raw_data != -1)
					{
						H2UtilityToolkit.Misc.RawLocation raw_loc;
						Map.Misc.ParsePointer(ref raw_data, out raw_loc);

						if (raw_loc == H2UtilityToolkit.Misc.RawLocation.Internal && raw_data >= minOffset)
						{
							bw.BaseStream.Position -= 4;
							bw.Write(raw_data += shift);
						}
					}
				}

				//read meta offset for each data entry (a sbsp without lightmap has none)
				if (BSPDeclarations[i].Lightmap.MetaOffset != 0)
				{
					br.BaseStream.Position = BSPDeclarations[i].Lightmap.MetaOffset + 128 + 4;
					// The pointer at lightmap meta + 132 leads to a block whose reflexive at +64 lists
					// 56-byte entries, each with a pointer 12 bytes in.
					br.BaseStream.Position = br.ReadInt32() - BSPDeclarations[i].Magic + 64;
					count = br.ReadInt32();
					offset = br.ReadInt32() - BSPDeclarations[i].Magic;

					for (int j = 0; j < count; j++)
					{
						br.BaseStream.Position = offset + (j * 56) + 12;
						int raw_data = br.ReadInt32();

						if (raw_data != -1)
						{
							H2UtilityToolkit.Misc.RawLocation raw_loc;
							Map.Misc.ParsePointer(ref raw_data, out raw_loc);

							if (raw_loc == H2UtilityToolkit.Misc.RawLocation.Internal && raw_data >= minOffset)
							{
								bw.BaseStream.Position -= 4;
								bw.Write(raw_data += shift);
							}
						}
					}
				}

				//read clusters and portals pointers

				//read clusters
				br.BaseStream.Position = BSPDeclarations[i].MetaOffset + 580;
				count = br.ReadInt32();
				offset = br.ReadInt32() - BSPDeclarations[i].Magic;

				// Raw pointers here come from the reflexive 16 bytes into the cluster block. Its
				// 44-byte entries begin with the pointer. An empty cluster block has none.
				if (count != 0)
				{
					br.BaseStream.Position = offset + 16;
					count = br.ReadInt32();
					offset = br.ReadInt32() - BSPDeclarations[i].Magic;
				}

				for (int j = 0; j < count; j++)
				{
					br.BaseStream.Position = offset + (j * 44);
					int raw_data = br.ReadInt32();

					if (raw_data != -1)
					{
						H2UtilityToolkit.Misc.RawLocation raw_loc;
						Map.Misc.ParsePointer(ref raw_data, out raw_loc);

						if (raw_loc == H2UtilityToolkit.Misc.RawLocation.Internal && raw_data >= minOffset)
						{
							bw.BaseStream.Position -= 4;
							bw.Write(raw_data += shift);
						}
					}
				}

				//read portals
				br.BaseStream.Position = BSPDeclarations[i].MetaOffset + 548;
				count = br.ReadInt32();
				offset = br.ReadInt32() - BSPDeclarations[i].Magic;

				for (int j = 0; j < count; j++)
				{
					// Portal entries are 172 bytes, with the raw pointer 16 bytes in.
					br.BaseStream.Position = offset + (j * 172) + 16;
					int raw_data = br.ReadInt32();

					if (raw_data != -1)
					{
						H2UtilityToolkit.Misc.RawLocation raw_loc;
						Map.Misc.ParsePointer(ref raw_data, out raw_loc);

						if (raw_loc == H2UtilityToolkit.Misc.RawLocation.Internal && raw_data >= minOffset)
						{
							bw.BaseStream.Position -= 4;
							bw.Write(raw_data += shift);
						}
					}
				}
			}
		}



		/// <summary>
		/// Returns BSPStructIndex of tag with tagID = ID
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public int IndexOfSBSP(int ID)
		{
			// Returns the first declaration with a matching sbsp id, or -1 if none matches.
			for (int i = 0; i < BSPDeclarations.Length; i++)
				if (BSPDeclarations[i].Identity == ID) return i;
			return -1;
		}

		/// <summary>
		/// Returns BSPStructIndex of Lightmap with tagID = ID
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public int IndexOfLTMP(int ID)
		{
			// Returns the first declaration whose lightmap id matches, or -1 if none matches.
			for (int i = 0; i < BSPDeclarations.Length; i++)
				if (BSPDeclarations[i].Lightmap.Identity == ID) return i;
			return -1;
		}


		/// <summary>
		/// Returns true if shadIndex is in the shadIndex
		/// Used to sort through shaders
		/// </summary>
		/// <param name="shadIndx"></param>
		/// <returns></returns>
		public bool IsBSPShader(int shadIndx)
		{
			// Chunks with no info blocks are skipped because their SubMeshInfo is null.
			for (int i = 0; i < RawBSPChunks.Length; i++)
			{
				if (RawBSPChunks[i].RawInfoChunks.Length == 0) continue;

				for (int j = 0; j < RawBSPChunks[i].SubMeshInfo.Length; j++)
					if (RawBSPChunks[i].SubMeshInfo[j].ShaderIndex == shadIndx)
						return true;
			}
			return false;
		}
		/// <summary>
		/// Returns true if shadIndex is in the shadIndex
		/// Used to sort through shaders
		/// </summary>
		/// <param name="shadIndx"></param>
		/// <returns></returns>
		public bool IsPermShader(int shadIndx)
		{
			for (int i = 0; i < RawPermChunks.Length; i++)
			{
				if (RawPermChunks[i].RawInfoChunks.Length == 0) continue;

				for (int j = 0; j < RawPermChunks[i].SubMeshInfo.Length; j++)
					if (RawPermChunks[i].SubMeshInfo[j].ShaderIndex == shadIndx)
						return true;
			}
			return false;
		}

		//Main render calls
		//It is to be used when this particular sbsp is being rendered by the map, not when opening this alone
		public void LoadForRender()
		{
			// Each later step needs the data from the earlier one: meshes need the raw chunks,
			// alpha sorting needs both shaders and chunks, and textures need the bitmaps read by
			// LoadFromMap.
			if (LoadedForRender) Unload();
			LoadedForRender = false;

			LoadFromMap();
			LoadBSPMeshes();
			LoadPermMeshes();
			FindAlphaTextures();
			LoadLightmapTextures();

			LoadedForRender = true;
		}
		public void Unload()
		{
			// LoadFromMap appends to this list, and chunks are later matched by list position.
			// Without this clear, a reload would pair chunks with the previous load's entries.
			RawBSPModelChunks.Clear();
			// The old chunks' meshes are released before the chunks are dropped.
			if (RawBSPChunks != null)
			{
				foreach (RawBSPChunk chunk in RawBSPChunks) if (chunk != null && chunk.Mesh != null) chunk.Mesh.Dispose();
				Array.Clear(RawBSPChunks, 0, RawBSPChunks.Length);
			}
			if (RawPermChunks != null)
			{
				foreach (RawPermChunk chunk in RawPermChunks) if (chunk != null && chunk.Mesh != null) chunk.Mesh.Dispose();
				Array.Clear(RawPermChunks, 0, RawPermChunks.Length);
			}
			if (PermPlacements != null) Array.Clear(PermPlacements, 0, PermPlacements.Length);
			if (Shaders != null)
			{
				for (int i = 0; i < Shaders.Length; i++) Shaders[i].DisposeOf(true, true, true);
				Array.Clear(Shaders, 0, Shaders.Length);
			}
			// Lightmaps are released and dropped: a BSP with an empty lightmap block leaves them null.
			if (BSPLtmpBitmaps != null) foreach (Bitmap b in BSPLtmpBitmaps) if (b != null) b.Dispose();
			if (PermLtmpBitmaps != null) foreach (Bitmap b in PermLtmpBitmaps) if (b != null) b.Dispose();
			if (BSPLtmpTextures != null) foreach (Texture t in BSPLtmpTextures) if (t != null) t.Dispose();
			if (PermLtmpTextures != null) foreach (Texture t in PermLtmpTextures) if (t != null) t.Dispose();
			BSPLtmpBitmaps = PermLtmpBitmaps = null;
			BSPLtmpTextures = PermLtmpTextures = null;
			// Nothing is loaded now: a later LoadForRender must not unload the cleared arrays again.
			LoadedForRender = false;
		}



		//sets up all this sbsps info for use
		private void LoadFromMap()
		{
			BitReader br = new BitReader(Map.FileName, Endian.Little);
			BSPDeclaration currentBSP = BSPDeclarations[BSPIndex];

			//read all model chunk sizes and offsets from first raw data block
			RawBSPModelChunk temp;

			//read all models hdr chunks sizes and offset
			br.BaseStream.Position = currentBSP.MetaOffset + 172;
			int count = br.ReadInt32();
			int offset = br.ReadInt32() - currentBSP.Magic;

			for (int j = 0; j < count; j++)
			{
				temp = new RawBSPModelChunk();
				// Each 176-byte entry holds the raw offset at +40 and the size at +44.
				br.BaseStream.Position = offset + (j * 176) + 40;
				temp.Offset = br.ReadInt32();
				temp.Size = br.ReadInt32();
				RawBSPModelChunks.Add(temp);
			}

			// The first block's count is also the list index where the 200-byte entries begin.
			// RawPermChunks[i] uses entry permChunkStart + i.
			int permChunkStart = RawBSPModelChunks.Count; //store this for later
			//pc sbsps contain an extra data block to store all pc indices
			br.BaseStream.Position = currentBSP.MetaOffset + 328;
			count = br.ReadInt32();
			offset = br.ReadInt32() - currentBSP.Magic;

			for (int j = 0; j < count; j++)
			{
				temp = new RawBSPModelChunk();
				br.BaseStream.Position = offset + (j * 200) + 40;
				temp.Offset = br.ReadInt32();
				temp.Size = br.ReadInt32();
				RawBSPModelChunks.Add(temp);
			}

			//if this is xbox sbsp then there are no perm chunks in the sbsp, so set variable to 0
			if (permChunkStart == RawBSPModelChunks.Count) permChunkStart = 0;

			//read clusters
			br.BaseStream.Position = currentBSP.MetaOffset + 580;
			count = br.ReadInt32();
			offset = br.ReadInt32() - currentBSP.Magic;

			// An empty cluster block has no first cluster to read from.
			if (count != 0)
			{
				br.BaseStream.Position = offset + 16;
				count = br.ReadInt32();
				offset = br.ReadInt32() - currentBSP.Magic;
			}

			for (int j = 0; j < count; j++)
			{
				temp = new RawBSPModelChunk();
				br.BaseStream.Position = offset + (j * 44);
				temp.Offset = br.ReadInt32();
				temp.Size = br.ReadInt32();
				RawBSPModelChunks.Add(temp);
			}

			//read portals
			br.BaseStream.Position = currentBSP.MetaOffset + 548;
			count = br.ReadInt32();
			offset = br.ReadInt32() - currentBSP.Magic;

			for (int j = 0; j < count; j++)
			{
				temp = new RawBSPModelChunk();
				br.BaseStream.Position = offset + (j * 172) + 16;
				temp.Offset = br.ReadInt32();
				temp.Size = br.ReadInt32();
				RawBSPModelChunks.Add(temp);
			}


			// RawBSPChunks[i] is paired with RawBSPModelChunks[i]. This relies on the 176-byte
			// block being the first thing added to the list above.
			br.BaseStream.Position = currentBSP.MetaOffset + 172;
			count = br.ReadInt32();
			offset = br.ReadInt32() - currentBSP.Magic;
			RawBSPChunks = new RawBSPChunk[count];

			//read raw model data
			for (int i = 0; i < count; i++)
			{
				br.BaseStream.Position = offset + (i * 176);
				RawBSPChunks[i] = new RawBSPChunk(br, currentBSP, RawBSPModelChunks[i]);
			}

			//read perms only if option say so
			if (Map.Prefs.Perms_Load)
			{
				br.BaseStream.Position = currentBSP.MetaOffset + 328;
				count = br.ReadInt32();
				offset = br.ReadInt32() - currentBSP.Magic;

				RawPermChunks = new RawPermChunk[count];
				for (int i = 0; i < count; i++)
				{
					br.BaseStream.Position = offset + (i * 200);
					// Perm chunks use the list entries that follow the first block.
					RawPermChunks[i] = new RawPermChunk(br, currentBSP, RawBSPModelChunks[permChunkStart + i]);
				}

				br.BaseStream.Position = currentBSP.MetaOffset + 336;
				count = br.ReadInt32();
				offset = br.ReadInt32() - currentBSP.Magic;

				PermPlacements = new PermPlacement[count];
				for (int i = 0; i < count; i++)
				{
					br.BaseStream.Position = offset + (i * 88);
					PermPlacements[i] = new PermPlacement(br);
				}
			}


			//read shaders
			br.BaseStream.Position = currentBSP.MetaOffset + 180;
			count = br.ReadInt32();
			offset = br.ReadInt32() - currentBSP.Magic;

			//Create new shader defintions
			Shaders = new Shad[count];
			for (int i = 0; i < count; i++)
			{
				bool loadTextures = true;

				//set this bool to indicate any bitmaps should be loaded
				if (IsBSPShader(i))
				{
					if (!Map.Prefs.BSP_LoadShaders)
						loadTextures = false;
				}
				else
				{
					// A shader used by no sbsp chunk counts as a perm shader. Its textures load
					// only when both perm options are on.
					if (!Map.Prefs.Perms_Load || !Map.Prefs.Perms_LoadShaders)
						loadTextures = false;
				}


				br.BaseStream.Position = offset + (i * 32) + 12;
				// Shader entries are 32 bytes, and the tag id is at +12. Shad reads further data
				// with br itself, so the position is set again for every shader.
				Shaders[i] = new Shad(Map, br.ReadInt32(), br, loadTextures);
			}

			//lightmaps (a sbsp without lightmap has none)
			if (currentBSP.Lightmap.MetaOffset == 0)
			{
				br.Close();
				return;
			}
			br.BaseStream.Position = currentBSP.Lightmap.MetaOffset + 128;
			count = br.ReadInt32();
			offset = br.ReadInt32() - currentBSP.Magic;

			//read meta offset for each data entry
			br.BaseStream.Position = offset + 28;
			// This value is read from the first entry of the lightmap block, and it is passed to
			// Bitm below.
			int ltmpBitmIdentity = br.ReadInt32();

			if (Map.Prefs.BSP_LoadLightmaps || Map.Prefs.Perms_LoadLightmaps)
			{
				//read lightmap palettes
				br.BaseStream.Position = offset + 8;
				int subCount = br.ReadInt32();
				int subOffset = br.ReadInt32() - currentBSP.Magic;

				if (subCount != 0)
				{
					// PalettesOffset is kept so WritePalettes can write back to the same place. It
					// is only set when at least one palette exists.
					currentBSP.Lightmap.PalettesOffset = subOffset;
					br.BaseStream.Position = subOffset;

					currentBSP.Lightmap.Palettes.Clear();
					for (int i = 0; i < subCount; i++)
					{
						// Each palette is 256 RGBA entries of 4 bytes, so 1024 bytes per palette.
						// Three palettes read 3072 bytes starting at subOffset.
						Bitm.RGBA_ByteColor[] p = new Bitm.RGBA_ByteColor[256];

						for (int j = 0; j < 256; j++)
						{
							p[j].R = br.ReadByte();
							p[j].G = br.ReadByte();
							p[j].B = br.ReadByte();
							p[j].A = br.ReadByte();
						}

						currentBSP.Lightmap.Palettes.Add(p);
					}
				}

				Bitm ltmpBitm = new Bitm(Map, ltmpBitmIdentity);

				if (Map.Prefs.BSP_LoadLightmaps)
				{
					br.BaseStream.Position = offset + 40;

					subCount = br.ReadInt32();
					subOffset = br.ReadInt32() - currentBSP.Magic;

					if (subCount != 0)
					{
						BSPLtmpBitmaps = new Bitmap[subCount];
						for (int i = 0; i < subCount; i++)
						{
							br.BaseStream.Position = subOffset + (i * 4);
							// Each 4-byte entry holds two Int16 values. Arguments are evaluated
							// left to right, so the first value is passed before the 0 and the
							// second after it. Bitmap i is later drawn on RawBSPChunks[i].
							BSPLtmpBitmaps[i] = ltmpBitm.GetBitmap(br, br.ReadInt16(), 0, br.ReadInt16(), BSPIndex);
						}
					}
				}

				if (Map.Prefs.Perms_LoadLightmaps)
				{
					br.BaseStream.Position = offset + 72;

					subCount = br.ReadInt32();
					subOffset = br.ReadInt32() - currentBSP.Magic;

					if (subCount != 0)
					{
						PermLtmpBitmaps = new Bitmap[subCount];
						for (int i = 0; i < subCount; i++)
						{
							br.BaseStream.Position = subOffset + (i * 4);
							// Perm lightmap i is bound in RenderPermutation by placement index,
							// not by raw chunk index.
							PermLtmpBitmaps[i] = ltmpBitm.GetBitmap(br, br.ReadInt16(), 0, br.ReadInt16(), BSPIndex);
						}
					}
				}
			}

			br.Close();
		}


		/// <summary>
		/// LoadBSPMeshes will import raw data chunks as DirectX meshes
		/// and set all bounding data appropriately
		/// </summary>
		private void LoadBSPMeshes()
		{
			for (int i = 0; i < RawBSPChunks.Length; i++)
			{
				if (RawBSPChunks[i].RawInfoChunks.Length == 0) continue;

				//dispose of mesh if not disposed already
				//probably already done in sbsp unload
				if (RawBSPChunks[i].Mesh != null)
					RawBSPChunks[i].Mesh.Dispose();


				//create clean mesh
				RawBSPChunks[i].Mesh = new Mesh(RawBSPChunks[i].IndiceCount / 3, RawBSPChunks[i].VerticeCount, MeshFlags.Managed, H2VertexFormat.Format, Map.MDXFrameWork.Device);
				H2VertexFormat[] verts = LoadBSPVerts(i);

				//copy all mesh to mesh
				RawBSPChunks[i].Mesh.VertexBuffer.SetData(verts, 0, 0);
				RawBSPChunks[i].Mesh.IndexBuffer.SetData(RawBSPChunks[i].Indices, 0, 0);

				// Every triangle gets the index of the submesh it belongs to, and DrawSubset(j)
				// later draws exactly those triangles. For example, IndiceStart 30 with
				// IndiceCount 12 tags faces 10 to 13.
				int[] attribList = RawBSPChunks[i].Mesh.LockAttributeBufferArray(0);
				for (int j = 0; j < RawBSPChunks[i].SubMeshInfo.Length; j++)
				{
					for (int l = RawBSPChunks[i].SubMeshInfo[j].IndiceStart / 3;
						l < (RawBSPChunks[i].SubMeshInfo[j].IndiceStart / 3) + (RawBSPChunks[i].SubMeshInfo[j].IndiceCount / 3);
						l++)
					{
						attribList[l] = j;
					}

				}
				RawBSPChunks[i].Mesh.UnlockAttributeBuffer(attribList);

				//optimize the mesh
				int[] adjacency = new int[RawBSPChunks[i].IndiceCount];
				RawBSPChunks[i].Mesh.GenerateAdjacency(0.1f, adjacency);
				// The sort must come after the attribute buffer is filled, because it groups faces
				// by those attribute ids.
				RawBSPChunks[i].Mesh.OptimizeInPlace(MeshFlags.OptimizeAttributeSort, adjacency);

				//set bounding data for the mesh
				GraphicsStream gs = RawBSPChunks[i].Mesh.LockVertexBuffer(0);
				Vector3 center;
				// The sphere is built from the vertex buffer after optimizing, so it covers the
				// vertices exactly as they will be drawn.
				RawBSPChunks[i].BoundingRadius = Geometry.ComputeBoundingSphere(gs, RawBSPChunks[i].VerticeCount, H2VertexFormat.Format, out center);
				RawBSPChunks[i].BoundingCenter = center;
				RawBSPChunks[i].Mesh.UnlockVertexBuffer();
			}
		}


		//loads H2V array
		private H2VertexFormat[] LoadBSPVerts(int indx)
		{
			H2VertexFormat[] verts = new H2VertexFormat[RawBSPChunks[indx].VerticeCount];

			for (int i = 0; i < RawBSPChunks[indx].VerticeCount; i++)
				verts[i] = new H2VertexFormat(
					RawBSPChunks[indx].Vertices[i],
					RawBSPChunks[indx].Normals[i],
					1, 1,
					RawBSPChunks[indx].UVs[i],
					(RawBSPChunks[indx].LightMapUVs != null) ? RawBSPChunks[indx].LightMapUVs[i] : RawBSPChunks[indx].UVs[i]);

			return verts;
		}

		/// <summary>
		/// LoadPermMeshes will import raw data chunks as DirectX meshes
		/// and set all bounding data appropriately
		/// </summary>
		private void LoadPermMeshes()
		{
			// RawPermChunks is only built when perms are loaded, so this guard must match the one
			// in LoadFromMap.
			if (!Map.Prefs.Perms_Load) return;

			for (int i = 0; i < RawPermChunks.Length; i++)
			{
				if (RawPermChunks[i].RawInfoChunks.Length == 0) continue;

				//dispose of mesh if not disposed already
				//probably already done in sbsp unload
				if (RawPermChunks[i].Mesh != null)
					RawPermChunks[i].Mesh.Dispose();


				//create clean mesh
				RawPermChunks[i].Mesh = new Mesh(RawPermChunks[i].IndiceCount / 3, RawPermChunks[i].VerticeCount, MeshFlags.Managed, H2VertexFormat.Format, Map.MDXFrameWork.Device);

				//copy all mesh to mesh
				RawPermChunks[i].Mesh.VertexBuffer.SetData(LoadPermVerts(i), 0, 0);
				RawPermChunks[i].Mesh.IndexBuffer.SetData(RawPermChunks[i].Indices, 0, 0);

				int[] attribList = RawPermChunks[i].Mesh.LockAttributeBufferArray(0);
				for (int j = 0; j < RawPermChunks[i].SubMeshInfo.Length; j++)
				{
					for (int l = RawPermChunks[i].SubMeshInfo[j].IndiceStart / 3;
						l < (RawPermChunks[i].SubMeshInfo[j].IndiceStart / 3) + (RawPermChunks[i].SubMeshInfo[j].IndiceCount / 3);
						l++)
					{
						attribList[l] = j;
					}

				}
				RawPermChunks[i].Mesh.UnlockAttributeBuffer(attribList);

				//optimize the mesh
				int[] adjacency = new int[RawPermChunks[i].IndiceCount];
				RawPermChunks[i].Mesh.GenerateAdjacency(0.1f, adjacency);
				RawPermChunks[i].Mesh.OptimizeInPlace(MeshFlags.OptimizeAttributeSort, adjacency);

				//set bounding data for the mesh
				GraphicsStream gs = RawPermChunks[i].Mesh.LockVertexBuffer(0);
				Vector3 center;
				RawPermChunks[i].BoundingRadius = Geometry.ComputeBoundingSphere(gs, RawPermChunks[i].VerticeCount, H2VertexFormat.Format, out center);
				RawPermChunks[i].BoundingCenter = center;
				RawPermChunks[i].Mesh.UnlockVertexBuffer();
			}
		}

		private H2VertexFormat[] LoadPermVerts(int indx)
		{
			H2VertexFormat[] verts = new H2VertexFormat[RawPermChunks[indx].VerticeCount];
			for (int i = 0; i < RawPermChunks[indx].VerticeCount; i++)
				verts[i] = new H2VertexFormat(
					RawPermChunks[indx].Vertices[i],
					RawPermChunks[indx].Normals[i],
					1, 1,
					RawPermChunks[indx].UVs[i],
					(RawPermChunks[indx].LightMapUVs != null) ? RawPermChunks[indx].LightMapUVs[i] : RawPermChunks[indx].UVs[i]);

			return verts;
		}


		/// <summary>
		/// Use this to search the SBSP shaders and see which submeshes have Alpha textures
		/// </summary>
		private void FindAlphaTextures()
		{
			// AlphaSubsets stays empty when shaders are off, so every subset then draws in the
			// opaque pass.
			if (Map.Prefs.Perms_Load && Map.Prefs.Perms_LoadShaders)
			{
				for (int i = 0; i < RawPermChunks.Length; i++)
				{
					if (RawPermChunks[i].RawInfoChunks.Length == 0) continue;

					//clear alpha submesh collection
					RawPermChunks[i].AlphaSubsets.Clear();

					//check for any submesh with ShaderIndex of Alpha
					for (int j = 0; j < RawPermChunks[i].SubMeshInfo.Length; j++)
					{
						int shadIndx = RawPermChunks[i].SubMeshInfo[j].ShaderIndex;
						if (Shaders[shadIndx].Alpha == Shad.AlphaType.None) continue;

						//else
						RawPermChunks[i].AlphaSubsets.Add(j);
					}
				}
			}

			//do the same for BSP chunks
			if (Map.Prefs.BSP_LoadShaders)
			{
				for (int i = 0; i < RawBSPChunks.Length; i++)
				{
					if (RawBSPChunks[i].RawInfoChunks.Length == 0) continue;

					//clear alpha submesh collection
					RawBSPChunks[i].AlphaSubsets.Clear();

					//check for any submesh with ShaderIndex of Alpha
					for (int j = 0; j < RawBSPChunks[i].SubMeshInfo.Length; j++)
					{
						int shadIndx = RawBSPChunks[i].SubMeshInfo[j].ShaderIndex;
						if (Shaders[shadIndx].Alpha == Shad.AlphaType.None) continue;

						//else
						RawBSPChunks[i].AlphaSubsets.Add(j);
					}
				}
			}
		}

		/// <summary>
		/// Converts bitmap pixel data into texture
		/// </summary>
		private void LoadLightmapTextures()
		{
			// The null check covers lightmap blocks that were empty, where no bitmaps were
			// created.
			if (Map.Prefs.BSP_LoadLightmaps && BSPLtmpBitmaps != null)
			{
				BSPLtmpTextures = new Texture[BSPLtmpBitmaps.Length];
				for (int i = 0; i < BSPLtmpBitmaps.Length; i++)
					BSPLtmpTextures[i] = Shad.CreateTexture(Map.MDXFrameWork.Device, BSPLtmpBitmaps[i]);
			}

			if (Map.Prefs.Perms_LoadLightmaps && PermLtmpBitmaps != null)
			{
				PermLtmpTextures = new Texture[PermLtmpBitmaps.Length];
				for (int i = 0; i < PermLtmpBitmaps.Length; i++)
					PermLtmpTextures[i] = Shad.CreateTexture(Map.MDXFrameWork.Device, PermLtmpBitmaps[i]);
			}
		}

		//Main render call
		public void Render()
		{
			//render perm submeshes if option
			if (Map.Prefs.Perms_Load)
			{
				for (int a = 0; a < PermPlacements.Length; a++)
				{
					int rawIndx = PermPlacements[a].RawPermChunkIndex;
					if (RawPermChunks[rawIndx].RawInfoChunks.Length == 0 ||
						!PermPlacements[a].InFrustum) continue;

					//set world matrix based on the current instance
					Map.MDXFrameWork.Device.Transform.World = PermPlacements[a].Matrix;
					//render all non alpha instances first
					for (int b = 0; b < RawPermChunks[rawIndx].SubMeshInfo.Length; b++)
						if (!RawPermChunks[rawIndx].AlphaSubsets.Contains(b))
						{
							RenderPermutation(a, b, rawIndx);
							// Resetting after each subset keeps one subset's texture and stage
							// setup from carrying over into the next draw.
							ResetDevTextureStates();
						}

					//render submeshes with alpha flags
					for (int b = 0; b < RawPermChunks[rawIndx].AlphaSubsets.Count; b++)
					{
						RenderPermutation(a, RawPermChunks[rawIndx].AlphaSubsets[b], rawIndx);
						ResetDevTextureStates();
					}
				}
			}

			//set world matrix to identity
			Map.MDXFrameWork.Device.Transform.World = Matrix.Identity;
			//and render sbsp
			for (int a = 0; a < RawBSPChunks.Length; a++)
			{
				if (RawBSPChunks[a].RawInfoChunks.Length == 0 ||
					!RawBSPChunks[a].InFrustum) continue;

				//render all non alpha submeshes first
				for (int b = 0; b < RawBSPChunks[a].SubMeshInfo.Length; b++)
					if (!RawBSPChunks[a].AlphaSubsets.Contains(b))
					{
						RenderBSP(a, b);
						ResetDevTextureStates();
					}

				//then render alpha submeshes
				for (int b = 0; b < RawBSPChunks[a].AlphaSubsets.Count; b++)
				{
					RenderBSP(a, RawBSPChunks[a].AlphaSubsets[b]);
					ResetDevTextureStates();
				}
			}
		}

		/// <summary>
		/// Performs all device operations necessary to render a perm subset
		/// </summary>
		/// <param name="placementIndx"></param>
		/// <param name="subsetIndx"></param>
		/// <param name="rawIndx"></param>
		private void RenderPermutation(int placementIndx, int subsetIndx, int rawIndx)
		{
			//set render options
			if (Map.Prefs.Perms_LoadShaders)
			{
				int shadIndx = RawPermChunks[rawIndx].SubMeshInfo[subsetIndx].ShaderIndex;

				SetDevAlphaBlending(Shaders[shadIndx].Alpha);
				if (Shaders[shadIndx].MainBitm != null)
					Map.MDXFrameWork.Device.SetTexture(0, Shaders[shadIndx].MainBitm.Texture);
				Map.MDXFrameWork.Device.TextureState[0].ColorOperation = TextureOperation.Modulate;
				Map.MDXFrameWork.Device.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
				Map.MDXFrameWork.Device.TextureState[0].ColorArgument2 = TextureArgument.Current;
				Map.MDXFrameWork.Device.TextureState[0].TextureCoordinateIndex = 0;
			}
			
			if (Map.Prefs.Perms_LoadLightmaps && PermLtmpTextures != null)
			{
				Map.MDXFrameWork.Device.SetTexture(1, PermLtmpTextures[placementIndx]);
				// Modulate2X doubles the product, so a lightmap texel of 0.5 leaves the base color
				// unchanged and 1.0 brightens it twofold.
				Map.MDXFrameWork.Device.TextureState[1].ColorOperation = TextureOperation.Modulate2X;
				Map.MDXFrameWork.Device.TextureState[1].ColorArgument1 = TextureArgument.TextureColor;
				Map.MDXFrameWork.Device.TextureState[1].ColorArgument2 = TextureArgument.Current;
				// Set 2 holds Tu2/Tv2, which is where H2VertexFormat puts the lightmap UVs.
				Map.MDXFrameWork.Device.TextureState[1].TextureCoordinateIndex = 2;
			}

			// The clicked object is drawn blue, other selected subsets red, and everything else
			// white. White leaves the texture color unchanged.
			if (RawPermChunks[rawIndx].SelectedSubsets.Contains(subsetIndx))
			{
				//set selected color for material here
				if (RawPermChunks[rawIndx].IsClickedObject)
					DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.Blue;
				else DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.Red;
			}
			else
				DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.White;
			Map.MDXFrameWork.Device.Material = DevMaterial;

			//draw perm subset geometry
			RawPermChunks[rawIndx].Mesh.DrawSubset(subsetIndx);

			// Without shaders, a black wireframe pass is drawn over the solid subset. FillMode
			// goes back to Solid so later draws are not left in wireframe.
			if (!Map.Prefs.Perms_LoadShaders)
			{
				Map.MDXFrameWork.Device.RenderState.FillMode = FillMode.WireFrame;
				DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.Black;
				Map.MDXFrameWork.Device.Material = DevMaterial;
				RawPermChunks[rawIndx].Mesh.DrawSubset(subsetIndx);
				Map.MDXFrameWork.Device.RenderState.FillMode = FillMode.Solid;
			}
		}

		private void RenderBSP(int chunkIndx, int subsetIndx)
		{
			//set render options
			int shadIndx = RawBSPChunks[chunkIndx].SubMeshInfo[subsetIndx].ShaderIndex;
			if (Map.Prefs.BSP_LoadShaders)
			{
				SetDevAlphaBlending(Shaders[shadIndx].Alpha);

				if (Shaders[shadIndx].MainBitm != null)
				{
					Map.MDXFrameWork.Device.SetTexture(0, Shaders[shadIndx].MainBitm.Texture);
					Map.MDXFrameWork.Device.TextureState[0].ColorOperation = TextureOperation.Modulate;
					Map.MDXFrameWork.Device.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
					Map.MDXFrameWork.Device.TextureState[0].ColorArgument2 = TextureArgument.Current;
					// Stage 0 alpha comes from the texture alone, so alpha test and blend use the
					// texture's alpha.
					Map.MDXFrameWork.Device.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
					Map.MDXFrameWork.Device.TextureState[0].AlphaArgument1 = TextureArgument.TextureColor;
					Map.MDXFrameWork.Device.TextureState[0].TextureCoordinateIndex = 0;
				}
			}

			if (Map.Prefs.BSP_LoadLightmaps && BSPLtmpTextures != null)
			{
				Map.MDXFrameWork.Device.SetTexture(1, BSPLtmpTextures[chunkIndx]);
				Map.MDXFrameWork.Device.TextureState[1].ColorOperation = TextureOperation.Modulate2X;
				Map.MDXFrameWork.Device.TextureState[1].ColorArgument1 = TextureArgument.TextureColor;
				Map.MDXFrameWork.Device.TextureState[1].ColorArgument2 = TextureArgument.Current;
				Map.MDXFrameWork.Device.TextureState[1].TextureCoordinateIndex = 2;
			}

			//use color to indicate selection
			if (RawBSPChunks[chunkIndx].SelectedSubsets.Contains(subsetIndx))
			{
				//set selected color for material here
				if (RawBSPChunks[chunkIndx].IsClickedObject) DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.Blue;
				else DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.Red;
			}
			else
				DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.White;
			Map.MDXFrameWork.Device.Material = DevMaterial;

			//draw sbsp subset geometry
			RawBSPChunks[chunkIndx].Mesh.DrawSubset(subsetIndx);

			if (!Map.Prefs.BSP_LoadShaders)
			{
				Map.MDXFrameWork.Device.RenderState.FillMode = FillMode.WireFrame;
				DevMaterial.Diffuse = DevMaterial.Ambient = System.Drawing.Color.Black;
				Map.MDXFrameWork.Device.Material = DevMaterial;
				RawBSPChunks[chunkIndx].Mesh.DrawSubset(subsetIndx);
				Map.MDXFrameWork.Device.RenderState.FillMode = FillMode.Solid;
			}
		}


		//resets all texture states
		public void ResetDevTextureStates()
		{
			Map.MDXFrameWork.Device.SamplerState[0].AddressU = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[0].AddressV = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[1].AddressU = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[1].AddressV = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[2].AddressU = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[2].AddressV = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[3].AddressU = TextureAddress.Wrap;
			Map.MDXFrameWork.Device.SamplerState[3].AddressV = TextureAddress.Wrap;

			Map.MDXFrameWork.Device.Transform.Texture0 = Matrix.Identity;
			Map.MDXFrameWork.Device.TextureState[0].TextureTransform = TextureTransform.Disable;
			Map.MDXFrameWork.Device.TextureState[0].TextureCoordinateIndex = 0;
			Map.MDXFrameWork.Device.TextureState[0].ColorOperation = TextureOperation.Disable;
			Map.MDXFrameWork.Device.SetTexture(0, null);

			Map.MDXFrameWork.Device.Transform.Texture1 = Matrix.Identity;
			Map.MDXFrameWork.Device.TextureState[1].TextureTransform = TextureTransform.Disable;
			// Stage 1 is set back to coordinate set 1 here because the lightmap stage changes it
			// to 2.
			Map.MDXFrameWork.Device.TextureState[1].TextureCoordinateIndex = 1;
			Map.MDXFrameWork.Device.TextureState[1].ColorOperation = TextureOperation.Disable;
			Map.MDXFrameWork.Device.SetTexture(1, null);

			Map.MDXFrameWork.Device.Transform.Texture2 = Matrix.Identity;
			Map.MDXFrameWork.Device.TextureState[2].TextureTransform = TextureTransform.Disable;
			Map.MDXFrameWork.Device.TextureState[2].TextureCoordinateIndex = 2;
			Map.MDXFrameWork.Device.TextureState[2].ColorOperation = TextureOperation.Disable;
			Map.MDXFrameWork.Device.SetTexture(2, null);

			Map.MDXFrameWork.Device.Transform.Texture3 = Matrix.Identity;
			Map.MDXFrameWork.Device.TextureState[3].TextureTransform = TextureTransform.Disable;
			Map.MDXFrameWork.Device.TextureState[3].TextureCoordinateIndex = 3;
			Map.MDXFrameWork.Device.TextureState[3].ColorOperation = TextureOperation.Disable;
			Map.MDXFrameWork.Device.SetTexture(3, null);
		}

		public void SetDevAlphaBlending(Shad.AlphaType alpha)
		{
			// Blending and testing are never both enabled. Any other value, including None, turns
			// both off.
			switch (alpha)
			{
				case Shad.AlphaType.AlphaBlend:
					Map.MDXFrameWork.Device.RenderState.AlphaBlendEnable = true;
					Map.MDXFrameWork.Device.RenderState.AlphaTestEnable = false;
					break;
				case Shad.AlphaType.AlphaTest:
					Map.MDXFrameWork.Device.RenderState.AlphaBlendEnable = false;
					Map.MDXFrameWork.Device.RenderState.AlphaTestEnable = true;
					break;
				default:
					Map.MDXFrameWork.Device.RenderState.AlphaBlendEnable = false;
					Map.MDXFrameWork.Device.RenderState.AlphaTestEnable = false;
					break;
			}
		}

		#region SBSPHelperClasses
		/// <summary>
		/// Holds one sbsp entry from the scenario. MetaOffset and Magic turn stored pointers into
		/// file offsets.
		/// </summary>
		public class BSPDeclaration
		{
			#region Fields
			private int __declarationOffset__;
			private int __identity__;
			private int __metaOffset__;
			private int __metaSize__;
			private int __magic__;

			private Lightmap __lightmap__;
			#endregion

			#region Properties
			public int DeclarationOffset
			{
				get { return __declarationOffset__; }
				set { __declarationOffset__ = value; }
			}
			public int Identity
			{
				get { return __identity__; }
				set { __identity__ = value; }
			}
			public int MetaOffset
			{
				get { return __metaOffset__; }
				set { __metaOffset__ = value; }
			}
			public int MetaSize
			{
				get { return __metaSize__; }
				set { __metaSize__ = value; }
			}
			public int Magic
			{
				get { return __magic__; }
				set { __magic__ = value; }
			}
			public Lightmap Lightmap
			{
				get { return __lightmap__; }
				set { __lightmap__ = value; }
			}
			#endregion

			#region Constructors
			public BSPDeclaration()
			{
				Lightmap = new Lightmap();
			}
			#endregion
		}
		/// <summary>
		/// The lightmap meta for one sbsp. Palettes are read and written as 256 RGBA entries each.
		/// </summary>
		public class Lightmap
		{
			#region Fields
			private int __identity__;
			private int __metaOffset__;
			private int __metaSize__;
			private int __palettesOffset__;
			private List<Bitm.RGBA_ByteColor[]> __palettes__;

			//counts should be equal for submesh and palettes per sbsp lightmap tag
			//submesh count should also match reference count of lightmap in sbsp, per lightmap tag they belogn too
			private int[] __bSPSubmapIndices__;
			private int[] __bSPPaletteIndices__;
			private int[] __permSubmapIndices__;
			private int[] __permPaletteIndices__;
			#endregion

			#region Properties
			public int Identity
			{
				get { return __identity__; }
				set { __identity__ = value; }
			}
			public int MetaOffset
			{
				get { return __metaOffset__; }
				set { __metaOffset__ = value; }
			}
			public int MetaSize
			{
				get { return __metaSize__; }
				set { __metaSize__ = value; }
			}
			public int PalettesOffset
			{
				get { return __palettesOffset__; }
				set { __palettesOffset__ = value; }
			}
			public List<Bitm.RGBA_ByteColor[]> Palettes
			{
				get { return __palettes__; }
				set { __palettes__ = value; }
			}

			/// <summary>
			/// The data in these arrays is for ALL submeshes in both sbsp and perms
			/// and all perms tags
			/// 
			/// then you can filter these out by comparing bitmap and submesh indices to
			/// perm and bsp chunks submesh bitmap and submesh indices
			/// </summary>
			public int[] BSPSubmapIndices
			{
				get { return __bSPSubmapIndices__; }
				set { __bSPSubmapIndices__ = value; }
			}
			public int[] BSPPaletteIndices
			{
				get { return __bSPPaletteIndices__; }
				set { __bSPPaletteIndices__ = value; }
			}
			public int[] PermSubmapIndices
			{
				get { return __permSubmapIndices__; }
				set { __permSubmapIndices__ = value; }
			}
			public int[] PermPaletteIndices
			{
				get { return __permPaletteIndices__; }
				set { __permPaletteIndices__ = value; }
			}
			#endregion

			#region Constructors
			public Lightmap()
			{
				Palettes = new List<Bitm.RGBA_ByteColor[]>();
			}
			#endregion

			#region Methods
			/// <summary>
			/// This writes the same layout LoadFromMap reads, 1024 bytes per palette starting at
			/// PalettesOffset. It only makes sense after palettes were loaded.
			/// </summary>
			public void WritePalettes(string fileName)
			{
				BitWriter bw = new BitWriter(fileName, Endian.Little);
				bw.BaseStream.Position = PalettesOffset;

				//write to the stream
				foreach (Bitm.RGBA_ByteColor[] p in Palettes)
					for (int i = 0; i < 256; i++)
					{
						bw.Write(p[i].R);
						bw.Write(p[i].G);
						bw.Write(p[i].B);
						bw.Write(p[i].A);
					}

				bw.Close();
			}
			#endregion
		}
		public class RawBSPModelChunk
		{
			#region Fields
			private int __shaderIndex__;
			private int __offset__;
			private int __size__;
			#endregion

			#region Properties
			public int ShaderIndex
			{
				get { return __shaderIndex__; }
				set { __shaderIndex__ = value; }
			}
			public int Offset
			{
				get { return __offset__; }
				set { __offset__ = value; }
			}
			public int Size
			{
				get { return __size__; }
				set { __size__ = value; }
			}
			#endregion

			#region Constructors
			public RawBSPModelChunk()
			{
			}
			#endregion
		}
		/// <summary>
		/// IndiceStart and IndiceCount are in indices, not triangles. Divide by 3 to get faces.
		/// </summary>
		public class ModelSubMeshInfo
		{
			#region Fields
			private int __shaderIndex__;
			private int __indiceStart__;
			private int __indiceCount__;
			#endregion

			#region Properties
			public int ShaderIndex
			{
				get { return __shaderIndex__; }
				set { __shaderIndex__ = value; }
			}
			public int IndiceStart
			{
				get { return __indiceStart__; }
				set { __indiceStart__ = value; }
			}
			public int IndiceCount
			{
				get { return __indiceCount__; }
				set { __indiceCount__ = value; }
			}
			#endregion

			#region Constructors
			public ModelSubMeshInfo(BitReader hr)
			{
				ShaderIndex = hr.ReadUInt16();
				IndiceStart = hr.ReadUInt16();
				IndiceCount = hr.ReadUInt16();
			}
			#endregion
		}

		public class RawInfoChunk
		{
			#region Fields
			private int __offset__;
			private int __size__;
			private int __chunkSize__;
			private int __chunkCount__;
			#endregion

			#region Properties
			public int Offset
			{
				get { return __offset__; }
				set { __offset__ = value; }
			}
			public int Size
			{
				get { return __size__; }
				set { __size__ = value; }
			}
			public int ChunkSize
			{
				get { return __chunkSize__; }
				set { __chunkSize__ = value; }
			}
			public int ChunkCount
			{
				get { return __chunkCount__; }
				set { __chunkCount__ = value; }
			}
			#endregion

			#region Constructors
			public RawInfoChunk(BitReader hr)
			{
				ChunkSize = hr.ReadUInt16();
				Size = hr.ReadInt32();
				Offset = hr.ReadInt32();
				// A stored chunk size of 0 means the whole block is one chunk, so ChunkCount
				// becomes 1.
				if (ChunkSize == 0) ChunkSize = Size;

				// For example, Size 96 with ChunkSize 2 gives 48 chunks.
				ChunkCount = Size / ChunkSize;
			}
			#endregion
		}
		/// <summary>
		/// Geometry shared by sbsp and perm chunks. The arrays are only filled when RawInfoChunks
		/// is not empty.
		/// </summary>
		public class BaseRawDataChunk
		{
			#region Fields
			private ushort __verticeCount__;
			private ushort __faceCount__;
			private int __headerSize__;

			private RawInfoChunk[] __rawInfoChunks__;
			private ModelSubMeshInfo[] __subMeshInfo__;
			private ushort __indiceCount__;
			private short[] __indices__;
			private Vector3[] __vertices__;
			private Vector2[] __uVs__;
			private Vector2[] __lightMapUVs__;
			private Vector3[] __normals__;
			private Vector3[] __binormals__;
			private Vector3[] __tangents__;

			private Mesh __mesh__;
			private bool __inFrustum__;
			private float __boundingRadius__;
			private Vector3 __boundingCenter__;
			private List<int> __alphaSubsets__;
			#endregion

			#region Properties
			public ushort VerticeCount
			{
				get { return __verticeCount__; }
				set { __verticeCount__ = value; }
			}
			public ushort FaceCount
			{
				get { return __faceCount__; }
				set { __faceCount__ = value; }
			}
			public int HeaderSize
			{
				get { return __headerSize__; }
				set { __headerSize__ = value; }
			}
			public RawInfoChunk[] RawInfoChunks
			{
				get { return __rawInfoChunks__; }
				set { __rawInfoChunks__ = value; }
			}
			public ModelSubMeshInfo[] SubMeshInfo
			{
				get { return __subMeshInfo__; }
				set { __subMeshInfo__ = value; }
			}
			public ushort IndiceCount
			{
				get { return __indiceCount__; }
				set { __indiceCount__ = value; }
			}
			public short[] Indices
			{
				get { return __indices__; }
				set { __indices__ = value; }
			}
			public Vector3[] Vertices
			{
				get { return __vertices__; }
				set { __vertices__ = value; }
			}
			public Vector2[] UVs
			{
				get { return __uVs__; }
				set { __uVs__ = value; }
			}
			public Vector2[] LightMapUVs
			{
				get { return __lightMapUVs__; }
				set { __lightMapUVs__ = value; }
			}
			public Vector3[] Normals
			{
				get { return __normals__; }
				set { __normals__ = value; }
			}
			public Vector3[] Binormals
			{
				get { return __binormals__; }
				set { __binormals__ = value; }
			}
			public Vector3[] Tangents
			{
				get { return __tangents__; }
				set { __tangents__ = value; }
			}

			public Mesh Mesh
			{
				get { return __mesh__; }
				set { __mesh__ = value; }
			}
			public bool InFrustum
			{
				get { return __inFrustum__; }
				set { __inFrustum__ = value; }
			}
			public float BoundingRadius
			{
				get { return __boundingRadius__; }
				set { __boundingRadius__ = value; }
			}
			public Vector3 BoundingCenter
			{
				get { return __boundingCenter__; }
				set { __boundingCenter__ = value; }
			}
			public List<int> AlphaSubsets
			{
				get { return __alphaSubsets__; }
				set { __alphaSubsets__ = value; }
			}
			#endregion

			//h2maps exclusive normal decompression
			public Vector3 DecompressNormal(int compressedNormal)
			{
				//R
				int Rbits = compressedNormal & 1023; //0x3FF //Mask 10 bits
				// Bits 0-9 give the magnitude and bit 10 the sign. A set sign gives -(1 - value),
				// so Rbits 0 with the sign set gives -1, and Rbits 1023 without it gives 1.
				float R = Rbits / 1023f; //0x3FF //find the float result of those 10/11 bits
				int Rbit = (compressedNormal >> 10) & 1;
				if (Rbit == 1) { R = 1 - R; R = -R; }

				//G
				int Gbits = (compressedNormal >> 11) & 1023; //0x3FF //Mask 10 bits
				float G = Gbits / 1023f; //0x3FF //find the float result of those 10/11 bits
				int Gbit = (compressedNormal >> 21) & 1;
				if (Gbit == 1) { G = 1 - G; G = -G; }

				//B
				int Bbits = (compressedNormal >> 22) & 511; //0x1FF //Mask 9 bits
				// Z has only 9 magnitude bits (22-30), with its sign in bit 31.
				float B = Bbits / 511f; //0x1FF //find the float result of those 9/10 bits
				int Bbit = (compressedNormal >> 31) & 1;
				if (Bbit == 1) { B = 1 - B; B = -B; }

				return new Vector3(R, G, B);
			}
			public int CompressNormal(Vector3 normal)
			{
				bool rsign = false;
				if (normal.X < 0f)
				{
					rsign = true;
					normal.X = -normal.X;
				}
				// Positive components scale by 1023 and round to nearest, so 0.5 becomes 512. A
				// negative one stores 1023 minus that with the sign bit, as DecompressNormal reads it.
				float Rf = normal.X * 1023f;
				int Ri = Convert.ToInt32(Rf);
				if (rsign) Ri = (1023 - Ri) | 1024;

				bool gsign = false;
				if (normal.Y < 0f)
				{
					gsign = true;
					normal.Y = -normal.Y;
				}
				float Gf = normal.Y * 1023f;
				int Gi = Convert.ToInt32(Gf);
				if (gsign) Gi = (1023 - Gi) | 1024;
				Gi <<= 11;

				bool bsign = false;
				if (normal.Z < 0f)
				{
					bsign = true;
					normal.Z = -normal.Z;
				}
				// Z uses 511 to match its 9-bit field in DecompressNormal.
				float Bf = normal.Z * 511f;
				int Bi = Convert.ToInt32(Bf);
				if (bsign) Bi = (511 - Bi) | 512;
				Bi <<= 22;

				return Bi | Gi | Ri;
			}

			public float DecompressVertice(float input, float min, float max)
			{
				// A signed 16-bit input maps into 0..1 and then into min..max. With -1 and 1, an
				// input of -32768 gives -1, 32767 gives 1, and 0 gives about 0.0000153.
				float o = ((input + 32768) / 0xFFFF);
				return (o * (max - min)) + min;
			}
			/// <summary>
			/// This is the inverse of DecompressVertice: min maps to -32768 and max to 32767. The
			/// result is not rounded.
			/// </summary>
			public float CompressVertice(float input, float min, float max)
			{
				float o = input - min;
				o /= max - min;
				o *= 0xFFFF;
				o -= 32768;
				return o;
			}
		}

		public class RawBSPChunk : BaseRawDataChunk
		{
			#region Fields
			public bool IsClickedObject;
			private List<int> __selectedSubsets__;
			#endregion

			#region Properties
			public List<int> SelectedSubsets
			{
				get { return __selectedSubsets__; }
				set { __selectedSubsets__ = value; }
			}
			#endregion

			#region Constructors
			/// <summary>
			/// The reader must be at the start of this chunk's 176-byte entry. Later reads move the
			/// stream elsewhere.
			/// </summary>
			public RawBSPChunk(BitReader br, BSPDeclaration bspD, RawBSPModelChunk rawBSPModelChunk)
			{
				SelectedSubsets = new List<int>();
				AlphaSubsets = new List<int>();

				VerticeCount = br.ReadUInt16();
				FaceCount = br.ReadUInt16();

				br.BaseStream.Position += 44; //at effect struc offset
				// Raw block offsets are relative to the chunk start plus this header length. For
				// example, Offset 100000 with a stored 112 makes chunkInfoOffset 120, so a block
				// at 64 is read from 100184.
				int chunkInfoOffset = br.ReadInt32() + 8;

				br.BaseStream.Position += 4; //at def struc offset
				int count = br.ReadInt32();
				int offset = br.ReadInt32() - bspD.Magic;

				RawInfoChunks = new RawInfoChunk[count];
				// With no info blocks, SubMeshInfo, Indices and Mesh stay null. Every caller
				// checks RawInfoChunks.Length == 0 before using them.
				if (count > 0)
				{
					for (int i = 0; i < count; i++)
					{
						br.BaseStream.Position = (offset + (i * 16)) + 6;
						RawInfoChunks[i] = new RawInfoChunk(br);
					}

					//load submesh info first //always first largest block usually 8
					SubMeshInfo = new ModelSubMeshInfo[RawInfoChunks[0].ChunkCount];
					for (int i = 0; i < RawInfoChunks[0].ChunkCount; i++)
					{
						// Submesh entries are 72 bytes each, and their three UInt16 fields start 4
						// bytes in.
						br.BaseStream.Position = rawBSPModelChunk.Offset + chunkInfoOffset + RawInfoChunks[0].Offset + (i * 72) + 4;
						SubMeshInfo[i] = new ModelSubMeshInfo(br);
					}

					#region Find The Chunks
					//find smallest chunk, these are always 2-byte chunk, vert indices
					int vertIndxINFOIndex = 0;
					for (int i = 0; i < RawInfoChunks.Length; i++)
						if (RawInfoChunks[i].ChunkSize == 2) { vertIndxINFOIndex = i; break; }

					//perm are immutableSurface indices, there is one per submesh
					//find non-even sized, chunk size 8, with one submesh
					int normalINFOIndex = 0, positionINFOIndex = 0, uvINFOIndex = 0;
					// The search starts at the index block. The first block after it with a single
					// chunk holds positions, and the next two hold UVs and packed normals, in that
					// order.
					for (int i = vertIndxINFOIndex; i < RawInfoChunks.Length; i++)
					{
						if (RawInfoChunks[i].ChunkCount == 1)
						{
							positionINFOIndex = i;
							uvINFOIndex = i + 1;
							normalINFOIndex = i + 2; //this one is always 32-bit / 4 bytes
							break;
						}
					}
					#endregion

					//import surface indice, can be used for creating polygons from models
					br.BaseStream.Position = (rawBSPModelChunk.Offset + 40);
					IndiceCount = br.ReadUInt16();
					Indices = new short[IndiceCount];
					br.BaseStream.Position = rawBSPModelChunk.Offset + chunkInfoOffset + RawInfoChunks[vertIndxINFOIndex].Offset;
					for (int i = 0; i < IndiceCount; i++)
						Indices[i] = (short)br.ReadUInt16();

					//import positions
					Vertices = new Vector3[VerticeCount];
					// The position stride comes from the block size. For example, Size 1200 over
					// 100 vertices gives 12 bytes, which is three floats.
					RawInfoChunks[positionINFOIndex].ChunkSize = RawInfoChunks[positionINFOIndex].Size / VerticeCount; //always true
					for (int i = 0; i < VerticeCount; i++)
					{
						br.BaseStream.Position = rawBSPModelChunk.Offset + chunkInfoOffset +
							RawInfoChunks[positionINFOIndex].Offset + (RawInfoChunks[positionINFOIndex].ChunkSize * i);
						Vertices[i] = new Vector3
							(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					}

					//import UV's
					UVs = new Vector2[VerticeCount];
					// UVs are two floats, so the stride is 8.
					RawInfoChunks[uvINFOIndex].ChunkSize = 8; //always true
					for (int i = 0; i < VerticeCount; i++)
					{
						br.BaseStream.Position = rawBSPModelChunk.Offset + chunkInfoOffset +
							RawInfoChunks[uvINFOIndex].Offset + (RawInfoChunks[uvINFOIndex].ChunkSize * i);
						UVs[i] = new Vector2();
						UVs[i].X = br.ReadSingle();
						UVs[i].Y = br.ReadSingle();
					}

					//import normals, binormals and tangents last
					RawInfoChunks[normalINFOIndex].ChunkSize = 12; //always true
					Normals = new Vector3[VerticeCount];
					Binormals = new Vector3[VerticeCount];
					Tangents = new Vector3[VerticeCount];
					for (int i = 0; i < VerticeCount; i++)
					{
						br.BaseStream.Position = rawBSPModelChunk.Offset + chunkInfoOffset +
							RawInfoChunks[normalINFOIndex].Offset + (RawInfoChunks[normalINFOIndex].ChunkSize * i);
						Normals[i] = DecompressNormal(br.ReadInt32());
						Binormals[i] = DecompressNormal(br.ReadInt32());
						Tangents[i] = DecompressNormal(br.ReadInt32());
					}

					//find lightmapVertices
					int lightmapDataIndex = -1;
					// The lightmap block keeps its stored chunk size of 3, but each entry is read
					// as two Int16 values over a 4-byte stride.
					for (int i = normalINFOIndex + 1; i < RawInfoChunks.Length; i++)
						if (RawInfoChunks[i].ChunkSize == 3)
						{
							lightmapDataIndex = i;
							break;
						}

					// Returning here leaves LightMapUVs null. The vertex builders check for that
					// and fall back to UVs.
					if (lightmapDataIndex == -1) return;
					LightMapUVs = new Vector2[VerticeCount];
					RawInfoChunks[lightmapDataIndex].ChunkSize = 4; //always true
					for (int i = 0; i < VerticeCount; i++)
					{
						br.BaseStream.Position = rawBSPModelChunk.Offset + chunkInfoOffset +
							RawInfoChunks[lightmapDataIndex].Offset + (RawInfoChunks[lightmapDataIndex].ChunkSize * i);
						LightMapUVs[i] = new Vector2
							(DecompressVertice(br.ReadInt16(), -1, 1), DecompressVertice(br.ReadInt16(), -1, 1));
					}
				}
			}
			#endregion
		}
		public class RawPermChunk : BaseRawDataChunk
		{
			#region Fields
			public bool IsClickedObject;
			private List<int> __selectedSubsets__;
			#endregion

			#region Properties
			public List<int> SelectedSubsets
			{
				get { return __selectedSubsets__; }
				set { __selectedSubsets__ = value; }
			}
			#endregion

			#region Constructors
			/// <summary>
			/// The reader must be at the start of this chunk's 200-byte entry. The layout matches
			/// RawBSPChunk, with the header length kept in HeaderSize.
			/// </summary>
			public RawPermChunk(BitReader br, BSPDeclaration bspD, RawBSPModelChunk rawBSPModelChunk)
			{
				SelectedSubsets = new List<int>();
				AlphaSubsets = new List<int>();

				VerticeCount = br.ReadUInt16();
				FaceCount = br.ReadUInt16();

				br.BaseStream.Position += 44; //at effect struc offset
				HeaderSize = br.ReadInt32() + 8;

				br.BaseStream.Position += 4; //at def struc offset
				int count = br.ReadInt32();
				int offset = br.ReadInt32() - bspD.Magic;

				RawInfoChunks = new RawInfoChunk[count];
				for (int i = 0; i < count; i++)
				{
					br.BaseStream.Position = (offset + (i * 16)) + 6;
					RawInfoChunks[i] = new RawInfoChunk(br);
				}
				// With no info blocks, SubMeshInfo and the geometry arrays stay null, the same as
				// for RawBSPChunk.
				if (RawInfoChunks.Length == 0) return;

				//load submesh info first //always first largest block usually 8
				SubMeshInfo = new ModelSubMeshInfo[RawInfoChunks[0].ChunkCount];
				for (int i = 0; i < RawInfoChunks[0].ChunkCount; i++)
				{
					br.BaseStream.Position = rawBSPModelChunk.Offset + HeaderSize + RawInfoChunks[0].Offset + (i * 72) + 4;
					SubMeshInfo[i] = new ModelSubMeshInfo(br);
				}

				#region Find The Chunks
				//find smallest chunk, these are always 2-byte chunk, vert indices
				int vertIndxINFOIndex = 0;
				for (int i = 0; i < RawInfoChunks.Length; i++)
					if (RawInfoChunks[i].ChunkSize == 2) { vertIndxINFOIndex = i; break; }

				//perm are immutableSurface indices, there is one per submesh
				//find non-even sized, chunk size 8, with one submesh
				int normalINFOIndex = 0, positionINFOIndex = 0, uvINFOIndex = 0;
				for (int i = vertIndxINFOIndex; i < RawInfoChunks.Length; i++)
				{
					if (RawInfoChunks[i].ChunkCount == 1)
					{
						positionINFOIndex = i;
						uvINFOIndex = i + 1;
						normalINFOIndex = i + 2; //this one is always 32-bit / 4 bytes
						break;
					}
				}
				#endregion

				//import surface indice, can be used for creating polygons from models
				br.BaseStream.Position = rawBSPModelChunk.Offset + 40;
				IndiceCount = br.ReadUInt16();
				Indices = new short[IndiceCount];
				br.BaseStream.Position = rawBSPModelChunk.Offset + HeaderSize + RawInfoChunks[vertIndxINFOIndex].Offset;
				for (int i = 0; i < IndiceCount; i++) Indices[i] = (short)br.ReadUInt16();

				//import positions
				Vertices = new Vector3[VerticeCount];
				// Same stride rule as RawBSPChunk: for example, 1200 bytes over 100 vertices gives
				// 12.
				RawInfoChunks[positionINFOIndex].ChunkSize = RawInfoChunks[positionINFOIndex].Size / VerticeCount; //always true
				for (int i = 0; i < VerticeCount; i++)
				{
					br.BaseStream.Position = rawBSPModelChunk.Offset + HeaderSize +
						RawInfoChunks[positionINFOIndex].Offset + (RawInfoChunks[positionINFOIndex].ChunkSize * i);
					Vertices[i] = new Vector3
						(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
				}

				//import UV's
				UVs = new Vector2[VerticeCount];
				RawInfoChunks[uvINFOIndex].ChunkSize = 8; //always true
				for (int i = 0; i < VerticeCount; i++)
				{
					br.BaseStream.Position = rawBSPModelChunk.Offset + HeaderSize + RawInfoChunks[uvINFOIndex].Offset + (RawInfoChunks[uvINFOIndex].ChunkSize * i);
					UVs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
				}

				//import normals, binormals and tangents last
				RawInfoChunks[normalINFOIndex].ChunkSize = 12; //always true
				Normals = new Vector3[VerticeCount];
				Binormals = new Vector3[VerticeCount];
				Tangents = new Vector3[VerticeCount];
				for (int i = 0; i < VerticeCount; i++)
				{
					br.BaseStream.Position = rawBSPModelChunk.Offset + HeaderSize +
						RawInfoChunks[normalINFOIndex].Offset + (RawInfoChunks[normalINFOIndex].ChunkSize * i);
					Normals[i] = DecompressNormal(br.ReadInt32());
					Binormals[i] = DecompressNormal(br.ReadInt32());
					Tangents[i] = DecompressNormal(br.ReadInt32());
				}

				//find lightmapVertices
				int lightmapDataIndex = -1;
				for (int i = normalINFOIndex + 1; i < RawInfoChunks.Length; i++)
					if (RawInfoChunks[i].ChunkSize == 3)
					{
						lightmapDataIndex = i;
						break;
					}

				if (lightmapDataIndex == -1) return;
				LightMapUVs = new Vector2[VerticeCount];
				RawInfoChunks[lightmapDataIndex].ChunkSize = 4; //always true
				for (int i = 0; i < VerticeCount; i++)
				{
					br.BaseStream.Position = rawBSPModelChunk.Offset + HeaderSize +
						RawInfoChunks[lightmapDataIndex].Offset + (RawInfoChunks[lightmapDataIndex].ChunkSize * i);
					LightMapUVs[i] = new Vector2
						(DecompressVertice(br.ReadInt16(), -1, 1), DecompressVertice(br.ReadInt16(), -1, 1));
				}
			}
			#endregion
		}

		/// <summary>
		/// A tiny bit wiser to store all this data as 4x4 matrix but eh
		/// </summary>
		public class PermPlacement
		{
			#region Fields
			private float __scale__;
			private Vector3 __position__;

			public Matrix Matrix;
			private bool __inFrustum__;

			private short __rawPermChunkIndex__;
			#endregion

			#region Properties
			public float Scale
			{
				get { return __scale__; }
				set { __scale__ = value; }
			}
			public Vector3 Position
			{
				get { return __position__; }
				set { __position__ = value; }
			}
			public bool InFrustum
			{
				get { return __inFrustum__; }
				set { __inFrustum__ = value; }
			}

			public short RawPermChunkIndex
			{
				get { return __rawPermChunkIndex__; }
				set { __rawPermChunkIndex__ = value; }
			}

			public float PositionX //M41
			{
				get { return Position.X; }
				// Moving through PositionX/Y/Z keeps Matrix and Position in step. Setting Position
				// directly does not touch Matrix.
				set { Matrix.M41 = value; __position__.X = value; }
			}
			public float PositionY //M42
			{
				get { return Position.Y; }
				set { Matrix.M42 = value; __position__.Y = value; }
			}
			public float PositionZ //M43
			{
				get { return Position.Z; }
				set { Matrix.M43 = value; __position__.Z = value; }
			}
			#endregion

			#region Constructors
			public PermPlacement(BitReader br)
			{
				Scale = br.ReadSingle();

				//4x4 matrix
				Matrix.M11 = br.ReadSingle();
				Matrix.M12 = br.ReadSingle();
				Matrix.M13 = br.ReadSingle();
				// The fourth column is 0, 0, 0, 1, so the matrix is affine with translation in row
				// 4, matching Direct3D row vectors.
				Matrix.M14 = 0;
				
				Matrix.M21 = br.ReadSingle();
				Matrix.M22 = br.ReadSingle();
				Matrix.M23 = br.ReadSingle();
				Matrix.M24 = 0;
				
				Matrix.M31 = br.ReadSingle();
				Matrix.M32 = br.ReadSingle();
				Matrix.M33 = br.ReadSingle();
				Matrix.M34 = 0;
				
				Matrix.M41 = br.ReadSingle();
				Matrix.M42 = br.ReadSingle();
				Matrix.M43 = br.ReadSingle();
				Matrix.M44 = 1;

				Position = new Vector3(Matrix.M41, Matrix.M42, Matrix.M43);

				RawPermChunkIndex = br.ReadInt16();
			}
			#endregion
		

			#region Methods
			public void PerformMove(int x, int y)
			{
			}
			public void MovePosition(byte dir)
			{
			}
			#endregion
		}

		/// <summary>
		/// wiki: (reverse engineered floats used for vertex rendering)
		/// H2 render method vertex format:
		/// H2_RENDER_METHOD_VTX
		/// Note: there are an additional two indexes at the end of the vertex, combining to R_Index_Offset and Y_Index_Offset
		/// </summary>
		/// <remarks>
		/// Position of H2Vertex
		/// The Format of the Halo 2's Vertex's
		/// </remarks>
		public struct H2VertexFormat
		{
			/// <summary>
			/// Field order and sizes must match Format: position, normal, diffuse, then four UV
			/// sets. That is 60 bytes per vertex.
			/// </summary>
			public Vector3 Position;
			public Vector3 Normal;
			public int diffuse; //diffuse
			// Terrain Blending - only used in pc maps vertexes, blends UV earlier, and off the ltmp texture
			public float Tu0;
			public float Tv0;
			// Terrain Blending - only used in pc maps vertexes, blends UV later, and off the terrains detail texture
			public float Tu1;
			public float Tv1;
			// LightMapUV
			public float Tu2;
			public float Tv2;
			// Effect UV  //used differently, depending in what type of vertex UV
			public float Tu3;
			public float Tv3;

			//Constructor
			public H2VertexFormat(Vector3 pos, Vector3 nor, int dif, int spec, Vector2 uv, Vector2 ltmpUV)
			{
				Position = pos;
				Normal = nor;
				diffuse = dif;
				Tu0 = uv.X;
				Tv0 = uv.Y;
				Tu1 = uv.X;
				Tv1 = uv.Y;
				Tu2 = ltmpUV.X;
				Tv2 = ltmpUV.Y;
				Tu3 = uv.X;
				Tv3 = uv.Y;
			}

			//The Format of the Vertex's
			public static readonly VertexFormats Format =
				 VertexFormats.Diffuse |
				 VertexFormats.Normal |
				 VertexFormats.Position |
				 VertexFormats.Texture4;
		}
		#endregion
	}
}
