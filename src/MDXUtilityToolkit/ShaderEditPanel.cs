using System;
using H2UtilityToolkit.Structures;
using H2UtilityToolkit.Essentials;
using H2UtilityToolkit.Misc;
using Microsoft.DirectX.Direct3D;
using Device = Microsoft.DirectX.Direct3D.Device;
using System.Drawing;
using ShaderEditPanelTextureItem = H2UtilityToolkit.Structures.Shad.ShaderEditPanelTextureItem;
using System.Extended;
using System.IO;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// Winforms control to edit the shaders in a map
    /// </summary>
    public class ShaderEditPanel : Dialog
    {
        //The source rectangle to draw the image of the dialog from.
        Rectangle SrcRectangle;
        //A color to draw the dialog with.
        Color Color;
        /// <summary>
        /// Whether or not this panel is being shown.
        /// </summary>
        public bool Visible;
        /// <summary>
        /// Combobox to show and change shaders.
        /// </summary>
        ComboBox shaderComboBox;
        /// <summary>
        /// Combobox to show and change shader textures.
        /// </summary>
        ComboBox textureComboBox;
        /// <summary>
        /// Combobox to show and change which shader texture you have loaded.
        /// </summary>
        ComboBox tagComboBox;
        /// <summary>
        /// Statictext to show the size of the loaded shader texture.
        /// </summary>
        StaticText SizeLabel;
        /// <summary>
        /// Statictext to show the format of the loaded shader texture.
        /// </summary>
        StaticText FormatLabel;
        /// <summary>
        /// Statictext to show the base mipmap count of the loaded shader texture.
        /// </summary>
        StaticText BaseMipMapCountLabel;
        /// <summary>
        /// Statictext to show the number of levels of detail of the loaded shader texture.
        /// </summary>
        StaticText LevelsOfDetailLabel;
        /// <summary>
        /// Statictext to show the location of the loaded shader texture.
        /// </summary>
        StaticText LocationLabel;
        /// <summary>
        /// Button to import a texture in.
        /// </summary>
        Button importBtn;
        /// <summary>
        /// Button to export a texture.
        /// </summary>
        Button exportBtn;
        /// <summary>
        /// Button to internalise a loaded texture from whichever location it is at.
        /// </summary>
        Button internBtn;
        /// <summary>
        /// The shader texture being shown.
        /// </summary>
        Texture sTexture;
        /// <summary>
        /// The source rectangle to use to draw the shader texture.
        /// </summary>
        Rectangle sTRectangle;
        /// <summary>
        /// The destination size for the draw of the shader texture.
        /// </summary>
        SizeF sTDestinationSize;
        /// <summary>
        /// The location of the drawn shader texture sprite.
        /// </summary>
        Point sTLocation;
        /// <summary>
        /// The color to draw the shader texture.
        /// </summary>
        Color sTColor;
        /// <summary>
        /// The index of the shader that is being edited.
        /// </summary>
        int ShaderIndex;
        /// <summary>
        /// Constructor for the shader edit panel.
        /// </summary>
        public ShaderEditPanel(MDXFramework sample)
            : base(sample)
        {
            //Set the background texture and rectangle and colour to draw with.
            SetTexture(1, "UI\\SEP_BG.png");
            // Slot 1 must be set before GetTexture(1) so the node carries the image size.
            TextureNode node = GetTexture(1);
            // Covers the whole background image. SEP_OnRender stretches it to the dialog's Width
            // by Height.
            SrcRectangle = new Rectangle(0, 0, (int)node.Width, (int)node.Height);
            // White leaves the background image untinted when modulated.
            Color = Color.White;
            //Default the visible flag to false.
            Visible = false;
            //Create the winform controls on the panel.
            SEP_CreateControls();
        }
        /// <summary>
        /// Function to create all Winform controls on the panel.
        /// </summary>
        public void SEP_CreateControls()
        {
            //Create the label for the shader combobox and change its default alignment to left.
            StaticText lbl = AddStatic(0, "Shader Editor", 7, 8, 100, 20);
            // Index 0 is the text element of the static. Left alignment keeps the caption flush
            // with the control below it.
            lbl[0].textFormat = DrawTextFormat.Left;
            //Create the shader combobox and subscribe the event handler to it.
            shaderComboBox = AddComboBox(0, 10, 30, 180, 20);
            // The Changed handlers chain: a shader change raises the texture change, which raises
            // the tag change. SEP_SelectShader starts this chain by hand.
            shaderComboBox.Changed += new EventHandler(shaderComboBox_Changed);

            //Create the label for the texture combobox and change its default alignment to left.
            lbl = AddStatic(0, "Textures", 7, 70, 100, 20);
            lbl[0].textFormat = DrawTextFormat.Left;
            //Create the texture combobox and subscribe the event handler to it.
            textureComboBox = AddComboBox(0, 10, 92, 180, 20);
            textureComboBox.Changed += new EventHandler(textureComboBox_Changed);

            //Create the shader texture source rectangle, destination size, location and colour to draw the sprite with.
            sTRectangle = new Rectangle(0, 0, 0, 0);
            // Every texture is drawn into this fixed 180x180 box whatever its real size, so
            // non-square bitmaps appear stretched.
            sTDestinationSize = new SizeF(180, 180);
            // Computed once from the dialog position at creation time. SEP_OnRender draws at this
            // stored point and does not recompute it.
            sTLocation = new Point(dialogX + 20, dialogY + 130);
            // Sprite colour modulates the texture, so white shows it in its own colours.
            sTColor = Color.White;

            //Create the label for the tag combobox and change its default alignment to left.
            lbl = AddStatic(0, "Tag", 11, 310, 100, 20);
            lbl[0].textFormat = DrawTextFormat.Left;
            //Create the tag combobox and subscribe the event handler to it.
            tagComboBox = AddComboBox(0, 34, 308, 160, 16);
            // This handler also writes the new bitmap identity into the map when the chosen tag
            // differs from the current one, not only when it refreshes the preview.
            tagComboBox.Changed += new EventHandler(tagComboBox_Changed);

            //Create the size label and change its default alignment to left.
            SizeLabel = AddStatic(0, "Size: Null", 11, 333, 200, 20);
            // Labels start as "Null" placeholders. textureComboBox_Changed puts back these same
            // strings when a texture slot has no info.
            SizeLabel[0].textFormat = DrawTextFormat.Left;
            //Create the format label and change its default alignment to left.
            FormatLabel = AddStatic(0, "Format: Null", 11, 356, 200, 20);
            FormatLabel[0].textFormat = DrawTextFormat.Left;
            //Create the base mipmap count label and change its default alignment to left.
            BaseMipMapCountLabel = AddStatic(0, "Base MipMap Count: Null", 11, 379, 200, 20);
            BaseMipMapCountLabel[0].textFormat = DrawTextFormat.Left;
            //Create the levels of detail label and change its default alignment to left.
            LevelsOfDetailLabel = AddStatic(0, "Levels Of Detail: Null", 11, 402, 200, 20);
            LevelsOfDetailLabel[0].textFormat = DrawTextFormat.Left;
            //Create the location label and change its default alignment to left.
            LocationLabel = AddStatic(0, "Location: Null", 11, 425, 200, 20);
            LocationLabel[0].textFormat = DrawTextFormat.Left;

            //Create the import button and subscribe the event handler to it.
            importBtn = AddButton(0, "Import", 18, 451, 80, 22);
            // Import, Export and Internalise all act on the item currently selected in
            // textureComboBox.
            importBtn.Click += new EventHandler(importBtn_Click);
            //Create the export button and subscribe the event handler to it.
            exportBtn = AddButton(0, "Export", 101, 451, 80, 22);
            exportBtn.Click += new EventHandler(exportBtn_Click);
            //Create the intern button and subscribe the event handler to it.
            internBtn = AddButton(0, "Internalise", 52, 481, 90, 22);
            // Enabled or disabled by tagComboBox_Changed and importBtn_Click according to
            // RawLocation.
            internBtn.Click += new EventHandler(internBtn_Click);
        }
        /// <summary>
        /// Function to reload the comboboxes on the control.
        /// </summary>
        public void SEP_ReloadComboBoxes()
        {
            //Temp var that will be used to get the drop width of the shader combobox.
            int dropW = 0;
            //Temporary list of tags which will be used to order the tags by filepath.
            System.Collections.ArrayList al_Tags = new System.Collections.ArrayList();
            //Empty both tag comboboxes first, so a newly opened map does not add to the last map's tags.
            shaderComboBox.Clear(); tagComboBox.Clear();

            //Loop where we select all shader type tags and add them to the temporary list.
            for (int i = 0; i < MDXFramework.Map.Tags.TagsList.Length; i++) if (MDXFramework.Map.Tags.TagsList[i].Type == "shad") al_Tags.Add(MDXFramework.Map.Tags.TagsList[i]);
            //Sort the temp list
            al_Tags.Sort(new H2TagSorter());
            //Loop where we load all shader type tags in the filepath sorted fashion.
            for (int i = 0; i < al_Tags.Count; i++) 
            { Tag currTag = al_Tags[i] as Tag; int itemIndx = shaderComboBox.AddItem(currTag.Path, currTag.Identity); int itemWid = shaderComboBox.GetPreferredItemWidth(itemIndx); if (itemWid > dropW) dropW = itemWid; }
            //Set the width of the drop down list of the combobox.
            shaderComboBox.SetDropWidth(dropW);

            //Reset the temp value and clear the temp list.
            dropW = 0; al_Tags.Clear();

            //Loop where we select all bitmap type tags and add them to the temporary list.
            for (int i = 0; i < MDXFramework.Map.Tags.TagsList.Length; i++) if (MDXFramework.Map.Tags.TagsList[i].Type == "bitm") al_Tags.Add(MDXFramework.Map.Tags.TagsList[i]);
            //Sort the temp list
            al_Tags.Sort(new H2TagSorter());
            //Loop where we load all bitmap type tags in the filepath sorted fashion.
            for (int i = 0; i < al_Tags.Count; i++)
            { Tag currTag = al_Tags[i] as Tag; int itemIndx = tagComboBox.AddItem(currTag.Path, currTag.Identity); int itemWid = tagComboBox.GetPreferredItemWidth(itemIndx); if (itemWid > dropW) dropW = itemWid; }
            //Set the width of the drop down list of the combobox.
            tagComboBox.SetDropWidth(dropW);
        }
        /// <summary>
        /// Function to select a shader index and show info on it in the combobox.
        /// </summary>
        public void SEP_SelectShader(int shadIndx)
        {
            //Store the shader index
            ShaderIndex = shadIndx;
            //Loop to find the shader index and set the combobox to it.
            for (int i = 0; i < shaderComboBox.NumberItems; i++) if ((int)(shaderComboBox.itemList[i] as ComboBoxItem).ItemData == MDXFramework.Map.SBSP.Shaders[shadIndx].Identity) { shaderComboBox.SetSelected(i); }
            //Call the changed function on the shader combobox.
            if (shaderComboBox.selectedIndex != -1) shaderComboBox.RaiseChangedEvent(shaderComboBox, true);
        }
        /// <summary>
        /// Function to handle when the user changes the selected shader.
        /// </summary>
        void shaderComboBox_Changed(object sender, EventArgs e)
        {
            //Clear the texture combobox
            textureComboBox.Clear();
            //Get the texture items for the texture combobox.
            ShaderEditPanelTextureItem[] textureItems = Shad.GetShaderInfoForShaderEditPanel(MDXFramework.Map, (int)shaderComboBox.GetSelectedData());
            //Loop to add each item to the texture combobox.
            for (int i = 0; i < textureItems.Length; i++) { textureComboBox.AddItem(textureItems[i].DisplayName, textureItems[i]); }
            
            //Check that we have actually switched shaders, prevents the map reloading the same shader after
            //any texture change.
            if (MDXFramework.Map.SBSP.Shaders[ShaderIndex].Identity != (int)shaderComboBox.GetSelectedData())
            {
                //Temp flag to say that we should load shaders
                bool LoadShaders = true;
                //Check that we are loading a bsp shader and check that we are actually loading shaders
                //if that is the case.
                if (MDXFramework.Map.SBSP.IsBSPShader(ShaderIndex))
                {
                    // For a BSP shader, only the BSP_LoadShaders preference decides the
                    // LoadShaders flag that is passed to Read below.
                    if (!MDXFramework.Map.Prefs.BSP_LoadShaders)
                    { LoadShaders = false; }
                }
                //If we are not, check that we are actually loading shaders if that is the case.
                else
                {
                    // For other shaders both Perms_Load and Perms_LoadShaders must be on. If
                    // either is off, the new shader is still read, but with LoadShaders false.
                    if (!MDXFramework.Map.Prefs.Perms_Load || !MDXFramework.Map.Prefs.Perms_LoadShaders)
                    { LoadShaders = false; }
                }
                //Create a bitreader to read in the shader.
                BitReader br = new BitReader(MDXFramework.Map.FileName, Endian.Little);
                //Write out the new ident before we override it.
                MDXFramework.Map.SBSP.Shaders[ShaderIndex].WriteNewShaderIdent(MDXFramework.Map.SBSP.Shaders[ShaderIndex].Identity, (int)shaderComboBox.GetSelectedData());
                //Set the shader identity to the currently selected shader type, thus "replacing" it.
                MDXFramework.Map.SBSP.Shaders[ShaderIndex].Identity = (int)shaderComboBox.GetSelectedData();
                //Dispose of the shader anything previously loaded for the shader (since we are changing the shader to another type.)
                MDXFramework.Map.SBSP.Shaders[ShaderIndex].DisposeOf(true, true, true);
                //Read in the new shader.
                MDXFramework.Map.SBSP.Shaders[ShaderIndex].Read(br, LoadShaders);
                //Close the bitreader
                br.Close();
            }
            
            //If there are no textures, assign null to the texture to stop it from errors.
            if (textureComboBox.NumberItems == 0) { sTexture = null; }
            //Otherwise, just select the first texture to start with.
            else { textureComboBox.SetSelected(0); textureComboBox.RaiseChangedEvent(textureComboBox, true); }
        }
        /// <summary>
        /// Function to handle when the user changes the selected texture.
        /// </summary>
        void textureComboBox_Changed(object sender, EventArgs e)
        {
            //Cast used to get the actual shader texture item.
            ShaderEditPanelTextureItem sep_tItem = (textureComboBox.GetSelectedData() as ShaderEditPanelTextureItem);
            //Check that the shader texture info is empty.
            if (sep_tItem.ShaderTextureInfo == null) 
            {
                //If so, just assign null to the texture and clear all information on the shader texture.
                sTexture = null;
                //Stop the tag combobox referencing anything and reset the text of all the info static controls.
                tagComboBox.SetSelected(-1);
                // Same placeholder strings used in SEP_CreateControls, so an empty slot looks like
                // the initial state.
                SizeLabel.SetText("Size: Null");
                FormatLabel.SetText("Format: Null");
                BaseMipMapCountLabel.SetText("Base MipMap Count: Null");
                LevelsOfDetailLabel.SetText("Levels Of Detail: Null");
                LocationLabel.SetText("Location: Null");
            }
            //If it isn't empty, change the tag combobox to reflect the actual tag referenced by the shader and call its
            //changed function.
            else
            {
                //Loop through the tag combobox.
                for (int i = 0; i < tagComboBox.NumberItems; i++)
                {
                    //Find the matching tag combobox and set the function, then call its function and break the loop.
                    if ((int)(tagComboBox.itemList[i] as ComboBoxItem).ItemData == sep_tItem.ShaderTextureInfo.TagIdentity)
                    { tagComboBox.SetSelected(i); tagComboBox.RaiseChangedEvent(tagComboBox, true); break; }
                }
            }
        }
        /// <summary>
        /// Function to handle when the user changes which tag this shader texture is referencing.
        /// </summary>
        void tagComboBox_Changed(object sender, EventArgs e)
        {
            //Cast to get the shader edit panel texture item
            ShaderEditPanelTextureItem sep_tItem = (textureComboBox.GetSelectedData() as ShaderEditPanelTextureItem);
            //An empty slot has no texture info (nor parameter index) to re-point: it stays empty.
            if (sep_tItem.ShaderTextureInfo == null) { tagComboBox.SetSelected(-1); return; }
            //Check if this isn't the same tag that we already have selected.
            if (sep_tItem.ShaderTextureInfo.TagIdentity != MDXFramework.Map.Tags.TagsList[MDXFramework.Map.Tags.IndexOf("bitm", tagComboBox.GetSelectedItem().ItemText)].Identity)
            {
                //Since we are changing to a diffrent tag, we need to get the new shader bitmap info for it.
                sep_tItem.ShaderTextureInfo = Shad.GetShaderBitmapInfo(
                    MDXFramework.Map, MDXFramework.Map.Tags.IndexOf("bitm", tagComboBox.GetSelectedItem().ItemText), sep_tItem.ShaderTextureInfo.ChunkIndex, 
                    0, 0, 0, 0, false);
                //Check whether it is the main bitmap, if so then clear the texture and assign a new texture (since the main bitmap 
                //is rendered).
                if (sep_tItem.DisplayName == "Main")
                {
                    // GetShaderBitmapInfo has just replaced the info object, so the Main entry's
                    // Texture must be set again on the new object before it is stored on the
                    // shader. Other entries are stored without a Texture being assigned here.
                    sep_tItem.ShaderTextureInfo.Texture = Shad.GetShaderTexture(MDXFramework.Map, sep_tItem.ShaderTextureInfo);
                    //Also re-set the shader info on the actual shader.
                    MDXFramework.Map.SBSP.Shaders[ShaderIndex].MainBitm = sep_tItem.ShaderTextureInfo;
                }
                //Check whether it s the bump map, if so then change those values on the actual shader.
                else if (sep_tItem.DisplayName == "Bump map")
                { MDXFramework.Map.SBSP.Shaders[ShaderIndex].BumpBitm = sep_tItem.ShaderTextureInfo; }
                //Check whether it s the detail map, if so then change those values on the actual shader.
                else if (sep_tItem.DisplayName == "Detail map")
                { MDXFramework.Map.SBSP.Shaders[ShaderIndex].DetailBitm = sep_tItem.ShaderTextureInfo; }
                //Check whether it s the cube map, if so then change those values on the actual shader.
                else if (sep_tItem.DisplayName == "Cube map")
                { MDXFramework.Map.SBSP.Shaders[ShaderIndex].CubeBitm = sep_tItem.ShaderTextureInfo; }

                //Loop through all the shaders to find matching ones.
                for (int i = 0; i < MDXFramework.Map.SBSP.Shaders.Length; i++)
                {
                    //Check if this is an actual shader thats been found
                    if (i != ShaderIndex && MDXFramework.Map.SBSP.Shaders[i].Identity == MDXFramework.Map.SBSP.Shaders[ShaderIndex].Identity)
                    {
                        //Check whether it is the main bitmap and then apply changes to that shader, else if-s work to apply changes
                        //to different types of bitmaps.
                        if (sep_tItem.DisplayName == "Main") { MDXFramework.Map.SBSP.Shaders[i].MainBitm = sep_tItem.ShaderTextureInfo; }
                        else if (sep_tItem.DisplayName == "Bump map") { MDXFramework.Map.SBSP.Shaders[i].BumpBitm = sep_tItem.ShaderTextureInfo; }
                        else if (sep_tItem.DisplayName == "Detail map") { MDXFramework.Map.SBSP.Shaders[i].DetailBitm = sep_tItem.ShaderTextureInfo; }
                        else if (sep_tItem.DisplayName == "Cube map") { MDXFramework.Map.SBSP.Shaders[i].CubeBitm = sep_tItem.ShaderTextureInfo; }
                    }
                }

                //Write out the new bitmap ident.
                MDXFramework.Map.SBSP.Shaders[ShaderIndex].WriteNewBitmapIdent(sep_tItem.ShaderTextureInfo.ChunkIndex, sep_tItem.ShaderTextureInfo.TagIdentity);
            }

            //Set the source rectangle used to get the texture so we only render the actual specific texture.
            sTexture = Shad.GetShaderTexture(MDXFramework.Map, sep_tItem.ShaderTextureInfo);
            // The source rectangle keeps its 0,0 origin from SEP_CreateControls and takes the
            // bitmap's own size. A 256x128 bitmap gives Rectangle(0,0,256,128), which is then
            // stretched into the 180x180 preview box.
            sTRectangle.Width = sep_tItem.ShaderTextureInfo.BitmInfo.Width;
            sTRectangle.Height = sep_tItem.ShaderTextureInfo.BitmInfo.Height;
            //Set the info for the texture in the static text controls.
            SizeLabel.SetText(String.Format("Size: {0}x{1}", sep_tItem.ShaderTextureInfo.BitmInfo.Width, sep_tItem.ShaderTextureInfo.BitmInfo.Height));
            FormatLabel.SetText(String.Format("Format: {0}", sep_tItem.ShaderTextureInfo.BitmInfo.bitmFormat.ToString()));
            BaseMipMapCountLabel.SetText(String.Format("Base MipMap Count: {0}", sep_tItem.ShaderTextureInfo.BitmInfo.MipMapCount));
            LevelsOfDetailLabel.SetText(String.Format("Levels Of Detail: {0}", sep_tItem.ShaderTextureInfo.GetLODCount(MDXFramework.Map)));
            LocationLabel.SetText(String.Format("Location: {0}", sep_tItem.ShaderTextureInfo.RawLocation.ToString()));
            // Internalising only makes sense for raw data held outside the map, so the button is
            // disabled once the location is Internal.
            internBtn.IsEnabled = !(sep_tItem.ShaderTextureInfo.RawLocation == RawLocation.Internal);
        }
        /// <summary>
        /// Function just to handle when the user presses the import button.
        /// </summary>
        void importBtn_Click(object sender, EventArgs e)
        {
            //Pause all animation and threads so we wont get any errors.
            MDXFramework.Map.MDXFrameWork.Pause(false, true);
            //Cast to get the shader bitmap info.
            ShaderEditPanelTextureItem sep_tItem = (textureComboBox.GetSelectedData() as ShaderEditPanelTextureItem);
            //Create a new bitm structure to import the DDS data into.
            Bitm bitm = new Bitm(MDXFramework.Map, sep_tItem.ShaderTextureInfo.TagIdentity);
            //Import the DDS data into the new bitm structure.
            bitm.InjectDDS(sep_tItem.ShaderTextureInfo.BitmInfo);
            //Because we are injecting new data, we need to re-get the shader texture info for the new data.
            sep_tItem.ShaderTextureInfo = Shad.GetShaderBitmapInfo(
                    MDXFramework.Map, MDXFramework.Map.Tags.IndexOf("bitm", tagComboBox.GetSelectedItem().ItemText), sep_tItem.ShaderTextureInfo.ChunkIndex,
                    0, 0, 0, 0, false);

            //Check whether it is the main bitmap, if so then clear the texture and assign a new texture (since the main bitmap 
            //is rendered).
            if (sep_tItem.DisplayName == "Main")
            {
                // The injected data makes the old info stale. Main needs its Texture rebuilt on
                // the new info object before it goes back onto this shader and onto every shader
                // sharing its identity.
                sep_tItem.ShaderTextureInfo.Texture = Shad.GetShaderTexture(MDXFramework.Map, sep_tItem.ShaderTextureInfo);
                //Also re-set the shader info on the actual shader.
                MDXFramework.Map.SBSP.Shaders[ShaderIndex].MainBitm = sep_tItem.ShaderTextureInfo;
            }
            //Check whether it s the bump map, if so then change those values on the actual shader.
            else if (sep_tItem.DisplayName == "Bump map")
            { MDXFramework.Map.SBSP.Shaders[ShaderIndex].BumpBitm = sep_tItem.ShaderTextureInfo; }
            //Check whether it s the detail map, if so then change those values on the actual shader.
            else if (sep_tItem.DisplayName == "Detail map")
            { MDXFramework.Map.SBSP.Shaders[ShaderIndex].DetailBitm = sep_tItem.ShaderTextureInfo; }
            //Check whether it s the cube map, if so then change those values on the actual shader.
            else if (sep_tItem.DisplayName == "Cube map")
            { MDXFramework.Map.SBSP.Shaders[ShaderIndex].CubeBitm = sep_tItem.ShaderTextureInfo; }

            //Loop through all the shaders to find matching ones.
            for (int i = 0; i < MDXFramework.Map.SBSP.Shaders.Length; i++)
            {
                //Check if this is an actual shader thats been found
                if (i != ShaderIndex && MDXFramework.Map.SBSP.Shaders[i].Identity == MDXFramework.Map.SBSP.Shaders[ShaderIndex].Identity)
                {
                    //Check whether it is the main bitmap and then apply changes to that shader, else if-s work to apply changes
                    //to different types of bitmaps.
                    if (sep_tItem.DisplayName == "Main") { MDXFramework.Map.SBSP.Shaders[i].MainBitm = sep_tItem.ShaderTextureInfo; }
                    else if (sep_tItem.DisplayName == "Bump map") { MDXFramework.Map.SBSP.Shaders[i].BumpBitm = sep_tItem.ShaderTextureInfo; }
                    else if (sep_tItem.DisplayName == "Detail map") { MDXFramework.Map.SBSP.Shaders[i].DetailBitm = sep_tItem.ShaderTextureInfo; }
                    else if (sep_tItem.DisplayName == "Cube map") { MDXFramework.Map.SBSP.Shaders[i].CubeBitm = sep_tItem.ShaderTextureInfo; }
                }
            }


            //Set the source rectangle used to get the texture so we only render the actual specific texture.
            sTexture = Shad.GetShaderTexture(MDXFramework.Map, sep_tItem.ShaderTextureInfo);
            // Same sizing as in tagComboBox_Changed, so the preview shows the whole imported
            // bitmap.
            sTRectangle.Width = sep_tItem.ShaderTextureInfo.BitmInfo.Width;
            sTRectangle.Height = sep_tItem.ShaderTextureInfo.BitmInfo.Height;
            //Set the info for the texture in the static text controls.
            SizeLabel.SetText(String.Format("Size: {0}x{1}", sep_tItem.ShaderTextureInfo.BitmInfo.Width, sep_tItem.ShaderTextureInfo.BitmInfo.Height));
            FormatLabel.SetText(String.Format("Format: {0}", sep_tItem.ShaderTextureInfo.BitmInfo.bitmFormat.ToString()));
            BaseMipMapCountLabel.SetText(String.Format("Base MipMap Count: {0}", sep_tItem.ShaderTextureInfo.BitmInfo.MipMapCount));
            LevelsOfDetailLabel.SetText(String.Format("Levels Of Detail: {0}", sep_tItem.ShaderTextureInfo.GetLODCount(MDXFramework.Map)));
            LocationLabel.SetText(String.Format("Location: {0}", sep_tItem.ShaderTextureInfo.RawLocation.ToString()));
            // The import can change where the raw data lives, so the button state is taken from
            // the fresh info.
            internBtn.IsEnabled = !(sep_tItem.ShaderTextureInfo.RawLocation == RawLocation.Internal);

            //Allow the map to carry on animating and doing what its doing.
            MDXFramework.Map.MDXFrameWork.Pause(false, false);
        }
        /// <summary>
        /// Function to handle when the user presses the export button.
        /// </summary>
        void exportBtn_Click(object sender, EventArgs e)
        {
            //Pause all threads and animations. (Shouldnt have too, but always best to do so.
            MDXFramework.Map.MDXFrameWork.Pause(false, true);
            //Using statement used to use a disposable save file dialog.
            using (System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog())
            {
                //Cast used to get the shader bitmap info.
                ShaderEditPanelTextureItem sep_tItem = (textureComboBox.GetSelectedData() as ShaderEditPanelTextureItem);
                //Setdefault file name and filter
                sfd.FileName = Path.GetFileName(sep_tItem.ShaderTextureInfo.TagPath);
                // The order of this filter fixes the FilterIndex values used in the switch below.
                // FilterIndex is 1-based, so 1 is DDS, 2 JPEG, 3 BMP and 4 GIF. Reordering the
                // filter means reordering the cases.
                sfd.Filter = "DDS (*.dds)|*.dds|JPEG (*.jpg, *.jpeg)|*.jpg;*.jpeg|BMP (*.bmp)|*.bmp|GIF (*.gif)|*.gif";
                //Open the save file dialog as long as we dont cancel
                if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
                {
                    //Create a new bitm structure.
                    Bitm bitm = new Bitm(MDXFramework.Map, sep_tItem.ShaderTextureInfo.TagIdentity);
                    //Extract the bitmap with the given path and save type.
                    switch (sfd.FilterIndex)
                    {
                        // DDS is written by ExtractAsDDS itself. The other formats build a
                        // System.Drawing image and let Image.Save encode it. A FilterIndex outside
                        // 1 to 4 writes nothing.
                        case 1: //DDS
                            bitm.ExtractAsDDS(0, 0, 0, 0, sfd.FileName);
                            break;
                        case 2: //JPEG
                            // JPEG is lossy and has no alpha channel, so transparency in the
                            // texture does not survive this export.
                            using (System.Drawing.Bitmap image = bitm.GetBitmap(0, 0, 0, 0)) image.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                            break;
                        case 3: //BMP
                            using (System.Drawing.Bitmap image = bitm.GetBitmap(0, 0, 0, 0)) image.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Bmp);
                            break;
                        case 4: //GIF
                            // GIF holds at most 256 colours, so the image is reduced to a palette
                            // when saved.
                            using (System.Drawing.Bitmap image = bitm.GetBitmap(0, 0, 0, 0)) image.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Gif);
                            break;
                    }
                }
            }
            //Allow the map to carry on animating and doing what its doing.
            MDXFramework.Map.MDXFrameWork.Pause(false, false);
        }
        /// <summary>
        /// Function to handle when the user presses the intern button.
        /// </summary>
        void internBtn_Click(object sender, EventArgs e)
        {
            //Cast used to get the shader bitmap info.
            ShaderEditPanelTextureItem sep_tItem = (textureComboBox.GetSelectedData() as ShaderEditPanelTextureItem);
            //Create a new bitm structure.
            Bitm bitm = new Bitm(MDXFramework.Map, sep_tItem.ShaderTextureInfo.TagIdentity);
            //Struct functions to append the raw to the map and change the shader bitmap info to match the new record.
            bitm.AppendBitmapRaw();
            // The info is marked internal only after AppendBitmapRaw returns. If the append
            // throws, the label and the button still show the old location.
            sep_tItem.ShaderTextureInfo.RawLocation = RawLocation.Internal;
            //Update the location text and disable the intern button.
            LocationLabel.SetText(String.Format("Location: {0}", sep_tItem.ShaderTextureInfo.RawLocation.ToString()));
            // This matches the rule in tagComboBox_Changed: the button is enabled only while the
            // raw data is not internal.
            internBtn.IsEnabled = false;
        }
        #region MDX Crap
        /// <summary>
        /// Draws this panel with the shared sprite and state block of DialogResourceManager. Every
        /// render state changed here is restored by StateBlock.Apply at the end.
        /// </summary>
        public void SEP_OnRender(float elapsedTime)
        {
            // Refresh runs only while the stored time is behind Dialog.timeRefresh. Storing the
            // current time stops it repeating until timeRefresh moves past it again.
            if (timeLastRefresh < Dialog.timeRefresh)
            {
                // The time is stored before Refresh so a refresh that raises timeRefresh is not
                // skipped on the next frame.
                timeLastRefresh = FrameworkTimer.GetTime();
                Refresh();
            }

            // For sprite rendering
            Device device = DialogResourceManager.GetGlobalInstance().Device;

            //// Set up a state block here since it will be destroyed and recreated in the resource
            // manager's EndSprite
            DialogResourceManager.GetGlobalInstance().StateBlock.Capture();

            // Standard alpha blending: result = source × source alpha + destination × (1 − source
            // alpha). An alpha of 0.25 gives 25% quad colour over 75% of what is behind it.
            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            // With alpha testing off, nearly transparent pixels are blended rather than discarded.
            device.RenderState.AlphaTestEnable = false;

            // Render the stock from texture
            device.TextureState[0].ColorOperation = TextureOperation.Modulate;
            device.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
            // The untextured quad takes its alpha from the vertex diffuse colour only.
            device.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
            device.TextureState[0].AlphaArgument1 = TextureArgument.Diffuse;

            // Depth testing is off so the UI draws over the 3D scene regardless of depth.
            device.RenderState.ZBufferEnable = false;

            // Turn off 3D effects
            device.VertexShader = null;
            // Clearing both shaders forces the fixed-function pipeline, which the pretransformed
            // vertices below rely on.
            device.PixelShader = null;

            // Draw a quad around this dialog
            if (!isDialogMinimized)
            {
                // Transformed vertices are already in screen space, so no world or view transform
                // applies. Two triangles in a strip (four vertices) make the quad.
                device.VertexFormat = VertexFormats.Diffuse | VertexFormats.Transformed;
                device.DrawUserPrimitives(PrimitiveType.TriangleStrip, 2, vertices);
            }

            // From here both colour and alpha are texture × diffuse, so every sprite is tinted by
            // its draw colour. White leaves it unchanged.
            device.TextureState[0].ColorOperation = TextureOperation.Modulate;
            device.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
            device.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
            device.TextureState[0].AlphaOperation = TextureOperation.Modulate;
            device.TextureState[0].AlphaArgument1 = TextureArgument.TextureColor;
            device.TextureState[0].AlphaArgument2 = TextureArgument.Diffuse;
            // Linear minification smooths textures drawn smaller than their size, such as a
            // 512x512 bitmap in the 180x180 preview.
            device.SamplerState[0].MinFilter = TextureFilter.Linear;

            // Draw the border for this specific panel
            TextureNode transparentTex = GetTexture(0);
            // Texture slot 0 is bound before the sprite batch begins.
            device.SetTexture(0, transparentTex.Texture);
            // Begin must come before every Draw2D, DrawSprite and DrawText call until End.
            DialogResourceManager.GetGlobalInstance().Sprite.Begin(SpriteFlags.AlphaBlend);
            if (hasCaption)
            {
                // Draw the caption too.
                Rectangle rcCaption = new Rectangle(0, -captionHeight, width, 0);
                // The caption rectangle runs from −captionHeight to 0, which places it just above
                // the dialog's top edge.
                DrawSprite(captionElement, rcCaption);
                // A 5-pixel indent keeps the caption text off the left border.
                rcCaption.Offset(5, 0);
                // Concatenating null adds nothing, so a normal caption is shown as is.
                string strCaption = caption + (isDialogMinimized ? " (Minimized)" : null);
                DrawText(strCaption, captionElement, rcCaption, true);
            }

            //Draw the rest of the ui
            DialogResourceManager.GetGlobalInstance().Sprite.Draw2D(GetTexture(1).Texture, SrcRectangle, new SizeF(Width, Height),
                Location, Color);


            // Draw the shader texture
            if (sTexture != null)
            DialogResourceManager.GetGlobalInstance().Sprite.Draw2D(sTexture, sTRectangle, sTDestinationSize,
                sTLocation, sTColor);


            // Render the controls unless this dialog is minimized.
            if (!isDialogMinimized)
            {
                // Draw order is the layering: background first, then the preview texture over it,
                // then the controls on top.
                for (int i = 0; i < controlList.Count; ++i)
                {
                    // The focused control is skipped here and drawn last, so an open combobox list
                    // covers the controls beneath it.
                    if (controlList[i] == controlFocus)
                        continue;

                    (controlList[i] as Control).Render(device, elapsedTime);
                }

                // controlFocus may belong to another dialog. The Parent check keeps this dialog
                // from drawing it.
                if (controlFocus != null && controlFocus.Parent == this)
                    controlFocus.Render(device, elapsedTime);
            }

            // End flushes the batched sprites while this method's render states are still set.
            DialogResourceManager.GetGlobalInstance().Sprite.End();
            // Restores the device state captured before any state was changed above.
            DialogResourceManager.GetGlobalInstance().StateBlock.Apply();
        }
        #endregion
    }
}
