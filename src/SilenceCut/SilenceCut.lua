-- SilenceCut : script du menu de DaVinci Resolve (Espace de travail > Scripts > SilenceCut).
-- Exporte les clips audio de la timeline, lance SilenceCut.exe, puis monte les morceaux gardes dans une nouvelle timeline.
local sep = package.config:sub(1, 1)
local exe = os.getenv("APPDATA") .. sep .. "SilenceCut-Resolve" .. sep .. "SilenceCut.exe"
local temp = os.getenv("TEMP") .. sep
local clipsPath, cutsPath, messagePath = temp .. "SilenceCut-clips.txt", temp .. "SilenceCut-cuts.txt", temp .. "SilenceCut-message.txt"

-- Les guillemets exterieurs sont retires par cmd.exe.
local function run(arguments)
    return os.execute('""' .. exe .. '" ' .. arguments .. '"')
end

local function message(text)
    local file = io.open(messagePath, "w")
    file:write(text)
    file:close()
    run('--message "' .. messagePath .. '"')
end

local project = Resolve():GetProjectManager():GetCurrentProject()
local timeline = project and project:GetCurrentTimeline()
if not timeline then
    message("Ouvrez une timeline avant de lancer SilenceCut.")
    return
end

-- Fichier des clips : nom de la timeline, puis chaque clip de chaque piste audio (secondes).
local fps = tonumber(timeline:GetSetting("timelineFrameRate"))
local name = timeline:GetName()
local items = {}
local file = io.open(clipsPath, "w")
file:write("name\t" .. name .. "\n")
for track = 1, timeline:GetTrackCount("audio") do
    items[track] = {}
    for _, item in ipairs(timeline:GetItemListInTrack("audio", track)) do
        local media = item:GetMediaPoolItem()
        table.insert(items[track], media)
        file:write(string.format("clip\t%d\t%.6f\t%.6f\t%s\n", track, item:GetLeftOffset() / fps,
            item:GetDuration() / fps, media:GetClipProperty("File Path")))
    end
end
file:close()

os.remove(cutsPath)
run('"' .. clipsPath .. '" "' .. cutsPath .. '"')
local cuts = io.open(cutsPath, "r")
if not cuts then
    return
end

-- Chaque morceau garde : keep, piste, rang du clip sur la piste, debut et fin en secondes du fichier media.
local mediaPool = project:GetMediaPool()
local result = mediaPool:CreateEmptyTimeline(name .. " SilenceCut")
local record, count = {}, 0
for line in cuts:lines() do
    local track, index, from, to = line:match("^keep\t(%d+)\t(%d+)\t([%d.]+)\t([%d.]+)")
    if track then
        track = tonumber(track)
        while result:GetTrackCount("audio") < track do
            result:AddTrack("audio")
        end
        local startFrame, endFrame = math.floor(tonumber(from) * fps + 0.5), math.floor(tonumber(to) * fps + 0.5)
        record[track] = record[track] or result:GetStartFrame()
        mediaPool:AppendToTimeline({ { mediaPoolItem = items[track][tonumber(index) + 1], startFrame = startFrame,
            endFrame = endFrame, mediaType = 2, trackIndex = track, recordFrame = record[track] } })
        record[track] = record[track] + endFrame - startFrame
        count = count + 1
    end
end
cuts:close()
message(string.format("SilenceCut : %d morceaux gardés dans la timeline « %s ».", count, result:GetName()))
