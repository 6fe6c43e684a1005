-- Remplacant de l'API de script de DaVinci Resolve (ce n'est pas Resolve) : seuls les appels que fait SilenceCut.lua.
-- Il construit une timeline a 25 images/s dont la piste audio 1 porte les fichiers donnes, l'un apres l'autre,
-- affiche chaque appel qui change le projet, puis lance le script du menu.
-- Usage : lua5.1 stubs/resolve.lua SCRIPT.lua [MEDIA SECONDES ...] (sans media : aucune timeline ouverte)
local fps = 25

local function newTimeline(name)
    local timeline = { tracks = { {} } }
    function timeline:GetName() return name end
    function timeline:GetSetting(setting) return tostring(fps) end
    function timeline:GetStartFrame() return 86400 end
    function timeline:GetTrackCount(kind) return #self.tracks end
    function timeline:GetItemListInTrack(kind, track) return self.tracks[track] end
    function timeline:AddTrack(kind)
        table.insert(self.tracks, {})
        print(string.format("AddTrack : piste audio %d", #self.tracks))
    end
    return timeline
end

local current = nil
if #arg >= 3 then
    current = newTimeline("Timeline 1")
    for i = 2, #arg - 1, 2 do
        local path, frames = arg[i], math.floor(tonumber(arg[i + 1]) * fps + 0.5)
        local media, item = {}, {}
        function media:GetClipProperty(property) return path end
        function item:GetMediaPoolItem() return media end
        function item:GetLeftOffset() return 0 end
        function item:GetDuration() return frames end
        table.insert(current.tracks[1], item)
    end
end

local mediaPool = {}
function mediaPool:CreateEmptyTimeline(name)
    print("CreateEmptyTimeline : " .. name)
    current = newTimeline(name)
    return current
end
function mediaPool:AppendToTimeline(infos)
    for _, info in ipairs(infos) do
        print(string.format("AppendToTimeline : piste audio %d, %s, images %d a %d, placees a %d", info.trackIndex,
            info.mediaPoolItem:GetClipProperty("File Path"), info.startFrame, info.endFrame, info.recordFrame))
    end
end

local project, manager, resolve = {}, {}, {}
function project:GetMediaPool() return mediaPool end
function project:GetCurrentTimeline() return current end
function manager:GetCurrentProject() return project end
function resolve:GetProjectManager() return manager end
function Resolve() return resolve end

-- Windows lance le .exe lui-meme, apres que cmd.exe a retire les guillemets exterieurs : ici, mono le lance.
local execute = os.execute
os.execute = function(command)
    return execute("mono " .. command:sub(2, -2))
end

dofile(arg[1])
