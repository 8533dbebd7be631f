# `make` builds the program, its stand-ins and its tests into build/; `make test` runs the tests and
# `make run` the program, with the stand-ins that README.md names.
SHELL = /bin/bash
PACKAGES = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)
XUNIT = mono $(PACKAGES)/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe build/tests/Peldafen.Alm.App.Tests.dll -noshadow
# The port of the ad API stand-in, as src/App.config names it.
AD_API_PORT = 8765

.PHONY: build test run

build:
	mkdir -p build
	sn -q -e /usr/lib/mono/4.5/System.Management.dll build/System.Management.pub
	dotnet build stubs/System.Management -nologo -v q
	dotnet build tests -nologo -v q
	gcc -shared -fPIC -o build/libuser32.so stubs/user32/user32.c -lX11
	gcc -o build/Allplan/Allplan_2020 stubs/allplan/allplan.c -lX11
	for folder in build/app build/tests; do cp build/libuser32.so build/System.Management/System.Management.dll $$folder; done

# Mono keeps where a process first resolved Lic3Lib from for every later AppDomain, so the tests
# tagged Process=Own run in a process of their own.
test: build
	xvfb-run -a $(XUNIT) -notrait Process=Own
	$(XUNIT) -trait Process=Own

run: build
	trap 'kill $$started 2>/dev/null' EXIT; \
	if [ -z "$$DISPLAY" ]; then Xvfb :99 & started=$$!; export DISPLAY=:99; fi; \
	python3 -m http.server --bind 127.0.0.1 $(AD_API_PORT) --directory stubs/ads & started="$$started $$!"; \
	echo "DISPLAY=$$DISPLAY"; \
	mono build/app/Peldafen.Alm.App.exe
