<?xml version="1.0" encoding="utf-8"?>
<!--
  CorelDRAW add-in workspace configuration: adds the command from AppUI.xslt that opens the
  TorroLix docker to the Window > Dockers menu.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <!-- Everything else is copied as it is. -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <!-- Window > Dockers -->
  <xsl:template match="commandBarData[@guid='7c905e5b-13f0-4e6d-b1c4-7ca7e8ff2d66']/menu">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <item guidRef="fd0bfb40-95f5-44aa-b159-f2d9e1e5424e"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
