# Builds the launcher, the host stand-in (stubs/) and the four plug-ins into bin/, with Debian's Mono.
MCS = mcs -debug -nowarn:169,414,612,618,649
PKGS = -pkg:gtk-sharp-2.0 -pkg:glade-sharp-2.0
PLUGINS = bin/Plugins/HybridShare.Plugins.AccountManager.dll bin/Plugins/HybridShare.Plugins.PartialDownloads.dll \
	bin/Plugins/HybridShare.Plugins.Search.dll bin/Plugins/HybridShare.Plugins.Write.dll

all: bin/Startup.exe bin/HybridShare.exe $(PLUGINS) bin/Mono/bin/mono.exe

bin/Startup.exe: $(wildcard HybridShare/src/*.cs)
	@mkdir -p bin
	$(MCS) -r:System.Windows.Forms -out:$@ $^

bin/HybridShare.exe: $(wildcard stubs/*.cs)
	@mkdir -p bin
	$(MCS) $(PKGS) -out:$@ $^

# A plug-in from the folder of its namespace: sources in src/, Glade files and icons in data/, embedded by file name
define plugin
bin/Plugins/HybridShare.Plugins.$(1).dll: bin/HybridShare.exe $(wildcard HybridShare.Plugins.$(1)/src/*.cs) $(wildcard HybridShare.Plugins.$(1)/data/*)
	@mkdir -p bin/Plugins
	$(MCS) $(PKGS) -target:library -r:bin/HybridShare.exe -out:$$@ $(wildcard HybridShare.Plugins.$(1)/src/*.cs) \
		$(foreach f,$(wildcard HybridShare.Plugins.$(1)/data/*),-resource:$(f),$(notdir $(f)))
endef
$(eval $(call plugin,AccountManager))
$(eval $(call plugin,PartialDownloads))
$(eval $(call plugin,Search))
$(eval $(call plugin,Write))

# Debian's mono where the Windows package bundles Mono
bin/Mono/bin/mono.exe:
	@mkdir -p bin/Mono/bin
	ln -sf $$(command -v mono) $@

bin/Tests.dll: all $(wildcard tests/*.cs)
	$(MCS) $(PKGS) -target:library -pkg:nunit -r:bin/HybridShare.exe \
		$(addprefix -r:,$(PLUGINS)) -out:$@ $(wildcard tests/*.cs)
	cp tests/Tests.dll.config bin/

test: bin/Tests.dll
	cd bin && xvfb-run -a nunit-console -nologo -noshadow Tests.dll

run: all
	mono bin/Startup.exe

clean:
	rm -rf bin

.PHONY: all test run clean
