MCS = mcs -nologo -r:System.Windows.Forms.dll -r:System.Drawing.dll -r:System.Web.Extensions.dll
APP = $(wildcard src/SilenceCut/*.cs)

all: build/SilenceCut.exe build/SilenceCut-Setup.exe build/SilenceProCut-Setup.exe

build/SilenceCut.exe: $(APP)
	mkdir -p build
	$(MCS) -target:winexe -out:$@ $(APP)

# Ressources des installateurs, compressees en gzip.
build/SilenceCut.exe.gz: build/SilenceCut.exe
build/SilenceCut.lua.gz: src/SilenceCut/SilenceCut.lua
build/%.gz:
	mkdir -p build
	gzip -9 -n -c $^ > $@

build/SilenceCut-Setup.exe: src/SilenceCut-Setup/Setup.cs build/SilenceCut.exe.gz build/SilenceCut.lua.gz
	$(MCS) -target:winexe -out:$@ $< -resource:build/SilenceCut.exe.gz,SilenceCut.exe -resource:build/SilenceCut.lua.gz,SilenceCut.lua

build/SilenceProCut-Setup.exe: src/SilenceProCut-Setup/setup.cs build/SilenceCut.exe.gz build/SilenceCut.lua.gz
	$(MCS) -target:winexe -out:$@ $< -resource:build/SilenceCut.exe.gz,SilenceCut.exe -resource:build/SilenceCut.lua.gz,SilenceProCut.lua

build/SilenceCutTests.dll: $(APP) $(wildcard tests/*.cs)
	mkdir -p build
	$(MCS) -target:library -pkg:nunit -out:$@ $^

# Licence d'essai : un dossier de configuration propre, et le serveur de licences de remplacement sur cette machine.
test: all build/SilenceCutTests.dll
	rm -rf build/config
	XDG_CONFIG_HOME=$(CURDIR)/build/config SILENCECUT_SERVER=http://127.0.0.1:8765 \
		xvfb-run -a nunit-console -nologo -noshadow -noresult build/SilenceCutTests.dll

.PHONY: all test
